/*
 * Window that shows a loading area while a BackgroundWorker prepares its content. The worker
 * validates completed updates only when no daily scan ran, then fetches the device image and
 * builds UpdatesMain on the UI thread. On completion, that view replaces the loading content.
 * Weekly and background runs keep the window minimized, off the taskbar and hidden. Closing is
 * refused while an install runs, and closing otherwise shuts the application down.
 */
using System;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;


namespace MitaLia
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Fields

        /// <summary>
        /// BackgroundWorker.
        /// </summary>
        private BackgroundWorker _loadWorker;

        /// <summary>
        /// Built inside SharedCommon.UpdateUI during the worker, and placed into ccMain by
        /// Worker_RunWorkerCompleted.
        /// </summary>
        private UpdatesMain _updateMain;

        /// <summary>
        /// NoNeed makes the worker validate completed updates; NoInternet also shows the offline
        /// overlay.
        /// </summary>
        private DaiyScanResult _daiyScanResult;
        #endregion
        protected override void OnSourceInitialized(EventArgs e)
        {
            IconHelper.RemoveIcon(this);
        }
        public MainWindow(DaiyScanResult daiyScanResult)
        {
            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("MainWindow", LogUtil.IndentType.None);
            }
            this.InitializeComponent();
            // The window is forced on top here; MainWindow_Loaded clears Topmost again after a
            // short delay.
            this.Activate();
            this.Topmost = true;
            this.Focus();
            // Weekly and background runs keep the window minimized and off the taskbar;
            // MainWindow_Loaded hides it as well.
            if (SharedCommon.ScanMode == ScanType.Weekly || SharedCommon.ScanMode == ScanType.Background)
            {        
                this.ShowInTaskbar = false;
                this.WindowState = System.Windows.WindowState.Minimized;             
            }
            if (SharedCommon.IsBidirectionalLanguage)
            {
                this.FlowDirection = System.Windows.FlowDirection.RightToLeft;
            }
            // Touching Instance forces the translation resource to load now, using the locale
            // already parsed at startup.
            var translation = MitaLia.Localization.Translations.Instance;
            _daiyScanResult = daiyScanResult;
            this.Loaded += MainWindow_Loaded;
            MoveToCenter();
            this._loadWorker = new BackgroundWorker();
            this._loadWorker.DoWork += new DoWorkEventHandler(this.Worker_DoWork);
            this._loadWorker.RunWorkerCompleted += this.Worker_RunWorkerCompleted;
            this._loadWorker.RunWorkerAsync();
            if(daiyScanResult == DaiyScanResult.NoInternet)
            {
                ccAlertOverlay.Content = new NoInternet();
            }
            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("MainWindow End", LogUtil.IndentType.None);
            }
        }

        /// <summary>
        /// Parameterless form needed when the window is opened through StartupUri; it behaves as
        /// NoNeed.
        /// </summary>
        public MainWindow() : this(DaiyScanResult.NoNeed)
        {
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (SharedCommon.ScanMode == ScanType.Weekly || SharedCommon.ScanMode == ScanType.Background)
            {
                Hide();
            }
            else
            {
                WindowForeground.BringToFront(this);
            }
            // Blocks the UI thread for 500 ms so the window stays topmost briefly before other
            // windows may cover it.
            System.Threading.Thread.Sleep(500);
            this.Topmost = false;
        }

        private void MoveToCenter()
        {
            // If the screen holding the application's main window has a working area under 800
            // pixels tall, the height drops to 600. For example, a 768-pixel working area gives a
            // 600-pixel window.
            if (System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(System.Windows.Application.Current.MainWindow).Handle).WorkingArea.Height < 800)
            {
                this.Height = 600;
            }
        }

        /// <summary>
        /// The method is called when [run worker completed].
        /// </summary>
        /// <paramname="sender">The source of event.</param>
        /// <paramname="e">The <see cref="RunWorkerCompletedEventArgs" /> instance containing the event data.</param>
        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs on the UI thread after DoWork. It shows the prepared view and collapses the
            // loading area.
            this.ccMain.Content = this._updateMain;
            this.ccLoading.Content = null;
            this.ccLoading.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The method is called when [do work].
        /// </summary>
        /// <paramname="sender">The source of event.</param>
        /// <paramname="e">The <see cref="DoWorkEventArgs" /> instance containing the event data.</param>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("Worker_DoWork", LogUtil.IndentType.None);
            }

            // Completed updates are validated only when no daily scan preceded this window.
            // Succeed, Stopped and NoInternet skip it.
            if (_daiyScanResult == DaiyScanResult.NoNeed)
            {
                var detectUtil = new DetectUtil();
                detectUtil.ValidateCompletedUpdates();
            }            
            SharedCommon.DeviceImagePath = WebUtil.GetDeviceImage(false);
            // UpdatesMain is a UI element, so it is created and loaded through UpdateUI rather
            // than directly on the worker thread.
            SharedCommon.UpdateUI(() =>
                {
                    this._updateMain = new UpdatesMain();
                    this._updateMain.LoadData();
                }
            );
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // While an install is in progress the close is cancelled and an alert overlay is shown
            // instead.
            if (SharedCommon.IsInstalling)
            {
                e.Cancel = true;
                this.ccAlertOverlay.Content = new AlertBox();
            }

            
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Closing this window ends the whole application, which runs App.OnExit.
            System.Windows.Application.Current.Shutdown();                        
        }
    }
}
