/*
 * Shows a device's pending updates and an update history, and lets the user install, postpone or
 * permanently dismiss them. LoadData clears both lists, shows a loading view and starts a
 * background worker that reads the saved updates from file and may refresh them through WebUtil.
 * The worker's completion sorts each update into the active list or the log list, fills the header
 * texts, device image and auto-install checkbox, and recomputes the install summary. The scan,
 * install, postpone and dismiss actions all end by calling LoadData again. In weekly or background
 * scan modes, SharedCommon.AutoStep chains scan, install and shutdown through repeated loads
 * without user input.
 */
using MitaLia.Localization;
using HP.SupportFramework.UI.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace MitaLia
{
    /// <summary>
    /// Interaction logic for UpdatesMain.xaml
    /// </summary>
    public partial class UpdatesMain : UserControl
    {
        #region fields

        /// <summary>
        /// Main window whose ccLoading and ccOverlay hosts show the loading view and the scan and
        /// install views; the constructor needs it to be a MainWindow.
        /// </summary>
        private MainWindow _mainWindow;
        /// <summary>
        /// Only one load runs at a time; a LoadData call during a run is deferred through
        /// _isReloadPending.
        /// </summary>
        private BackgroundWorker _loadWorker = null;
        /// <summary>
        /// Updates that are detected, not postponed and detectable; these drive the title and the
        /// weekly auto-install.
        /// </summary>
        private ObservableCollection<UpdateItemVM> _activeUpdateList;
        /// <summary>
        /// Every other update with a nonzero size, sorted by date.
        /// </summary>
        private ObservableCollection<UpdateItemVM> _logUpdateList;
        /// <summary>
        /// Stays true until a load completes without being redirected to a pending reload, so the
        /// snapshot and checkbox defaults use the first real result.
        /// </summary>
        private bool _isFirstLoad = true;
        private string _tmpInstallLevel;
        /// <summary>
        /// Set when LoadData is called mid-load; the completion then discards its result and loads
        /// again.
        /// </summary>
        private bool _isReloadPending;

        #endregion

        #region constructors

        public UpdatesMain()
        {
            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("UpdatesMain", LogUtil.IndentType.None);
            }

            InitializeComponent();

            if (SharedCommon.IsBidirectionalLanguage)
            {
                FlowDirection = FlowDirection.RightToLeft;
            }

            var temp = Translations.Instance;

            _mainWindow = Application.Current.MainWindow as MainWindow;
            _loadWorker = new BackgroundWorker();
            _loadWorker.DoWork += new DoWorkEventHandler(Worker_DoWork);
            _loadWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Worker_RunWorkerCompleted);

            // One UpdateVM is the DataContext of both item controls, and any Changed event from it
            // triggers a full reload.
            var updateVmData = new UpdateVM(_mainWindow.ccOverlay);
            updateVmData.Changed += new EventHandler(Update_Changed);
            icUpdate.DataContext = updateVmData;
            icLogUpdate.DataContext = updateVmData;

            // Both lists share one handler, so adding or removing an update recomputes the
            // summary.
            _activeUpdateList = new ObservableCollection<UpdateItemVM>();
            _activeUpdateList.CollectionChanged += _updateList_CollectionChanged;
            _logUpdateList = new ObservableCollection<UpdateItemVM>();
            _logUpdateList.CollectionChanged += _updateList_CollectionChanged;
        }

        #endregion

        #region event handlers

        private void Update_Changed(object sender, EventArgs e)
        {
            LoadData();
        }

        private void _updateList_CollectionChanged(object sender,
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Clear raises Reset, which is ignored here; the completion calls SetInstallDetails
            // explicitly once the lists are refilled.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add
                || e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
            {
                SetInstallDetails();
            }
        }

        /// <summary>
        /// Raised by any property change of a listed update, such as selecting it, so the selected
        /// count and size stay current.
        /// </summary>
        private void UpdateVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            SetInstallDetails();
        }

        #endregion

        /// <summary>
        /// Load data when home page loaded
        /// </summary>
        public void LoadData()
        {
            // Snapshot of the install level taken at the first load. Unchecking auto-install
            // restores this value, so it must be captured before the checkbox can change the level
            // to "2".
            if (_isFirstLoad)
            {
                _tmpInstallLevel = SharedCommon.InstallLevel;
            }
            // The loading view stays up until a completion that is not redirected to a pending
            // reload hides it.
            _mainWindow.ccLoading.Content = new Loading();
            _mainWindow.ccLoading.Visibility = Visibility.Visible;

            // remove existing elements
            _activeUpdateList.Clear();
            // From the second load on, the item controls are still bound to these same
            // collections, so the UI empties at once.
            _logUpdateList.Clear();

            // A still-running load completes on this (UI) thread, so it is not waited for here:
            // its completion starts this load instead.
            if (_loadWorker.IsBusy)
            {
                // The lists are already cleared, and the running worker's result will be dropped
                // rather than shown.
                _isReloadPending = true;
                return;
            }

            _loadWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Calls back when the load is done
        /// </summary>
        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // By the time this handler runs, the worker is no longer busy, so LoadData starts a
            // fresh run instead of setting the flag again.
            if (_isReloadPending)
            {
                _isReloadPending = false;
                LoadData();
                return;
            }

            // A failed load shows an empty list.
            var updatesList = e.Error == null ? e.Result as List<Update> : new List<Update>();

            // Load date values from uiSettings
            bool bLastCheck = !string.IsNullOrEmpty(SharedCommon.LastCheck);
            //Need to catch error where lastcheckstring is corrupted
            if (bLastCheck)
            {
                DateTime lastCheck;

                // Parsing uses the current culture. Only the year parts are compared: a difference
                // of exactly 5 still shows the date, while 6 or more shows Never.
                if (DateTime.TryParse(SharedCommon.LastCheck, out lastCheck))
                {
                    //No check was done earlier as last check is more than 5 years earlier
                    if (DateTime.Now.Year - lastCheck.Year > 5)
                    {
                        bLastCheck = false;
                    }
                }
                else
                {
                    // An unparseable stored value is treated as no check at all.
                    bLastCheck = false;
                }
            }
            
            // The stored string is shown as it is, not the parsed date.
            tbLastCheck.Text = Translations.Instance.GetTranslationFromKey("UPD_Last_check") + " " + (bLastCheck ? SharedCommon.LastCheck : Translations.Instance.GetTranslationFromKey("GLB_Never"));
            tbNextCheck.Text = Translations.Instance.GetTranslationFromKey("UPD_Next_schedule_check") + " "
                + SharedCommon.NextCheck;

            foreach (var updateItem in updatesList)
            {
                // Updates with an empty size or the exact string "0" are left out of both lists.
                if (!string.IsNullOrEmpty(updateItem.SPSize) && updateItem.SPSize != "0")
                {
                    var update = new UpdateItemVM(updateItem);
                    // Lets selection changes on this item update the totals.
                    update.PropertyChanged += UpdateVM_PropertyChanged;

                    // Example: a detected update that was later postponed has PostponeStatus
                    // different from Detected, so it goes to the log list.
                    if (updateItem.Result == IssueResult.Detected
                        && updateItem.PostponeStatus == IssueResult.Detected
                        && updateItem.CanBeDetected)
                    {
                        _activeUpdateList.Add(update);
                    }
                    else
                    {
                        _logUpdateList.Add(update);
                    }
                }
            }

            try
            {
                if (!string.IsNullOrEmpty(SharedCommon.DeviceImagePath))
                {
                    // BitmapCacheOption.OnLoad makes EndInit read the whole stream, so the image
                    // stays usable after the stream is disposed at the end of the using block.
                    using (FileStream stream = new FileStream(SharedCommon.DeviceImagePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, FileShare.Read))
                    {
                        var img = new BitmapImage();
                        stream.Seek(0, System.IO.SeekOrigin.Begin);
                        img.BeginInit();
                        img.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile;
                        img.CacheOption = BitmapCacheOption.OnLoad;
                        img.StreamSource = stream;
                        img.EndInit();
                        imgDevice.Source = img;
                    }
                }
                else
                {
                    DeviceUtil.IsNotebookProduct();
                    imgDevice.Source = new BitmapImage(new Uri(DeviceUtil.GetDefaultImagePath(), UriKind.RelativeOrAbsolute));
                }
            }
            catch (Exception) // then try to load default image
            {
                // Any failure to open or decode the device image falls back to the default image.
                imgDevice.Source = new BitmapImage(new Uri(DeviceUtil.GetDefaultImagePath(), UriKind.RelativeOrAbsolute));
            }

            // process update list
            _activeUpdateList.Sort(UpdateItemVM.SortByImportance);
            // SetInstallDetails reads the lists through ItemsSource, so until this assignment on
            // the first load it sees empty collections.
            icUpdate.ItemsSource = _activeUpdateList;

            // process log list
            _logUpdateList.Sort(UpdateItemVM.SortByDate);
            icLogUpdate.ItemsSource = _logUpdateList;


            // The auto-install checkbox is only adjusted while the control is visible; otherwise
            // it keeps its previous state.
            if (this.IsVisible)
            {
                // Determine the visibility of Auto Install option
                if (_isFirstLoad)
                {
                    // show default status
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("_isFirstLoad=true" + SharedCommon.InstallLevel + (_activeUpdateList == null ? "null" : _activeUpdateList.Count.ToString()), LogUtil.IndentType.None);
                    }
                    // On first load the checkbox is offered, checked, only for install levels "1"
                    // or "0" with at least one active update.
                    if ((SharedCommon.InstallLevel == "1" || SharedCommon.InstallLevel == "0") && _activeUpdateList != null && _activeUpdateList.Count > 0)
                    {
                        LoadAutoInstall();
                    }
                    else
                    {
                        cbAutoInstall.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("_isFirstLoad=false" + SharedCommon.InstallLevel + (_activeUpdateList == null ? "null" : _activeUpdateList.Count.ToString()), LogUtil.IndentType.None);
                    }
                    // Later loads show the checkbox again only if it had been collapsed, hide it
                    // when no active updates remain, and set it from the stored AutoInstall, which
                    // defaults to true when unset.
                    if ((SharedCommon.InstallLevel == "1" || SharedCommon.InstallLevel == "0") && _activeUpdateList != null && _activeUpdateList.Count > 0 && cbAutoInstall.Visibility == Visibility.Collapsed)
                    {
                        LoadAutoInstall();
                    }
                    if (_activeUpdateList == null || _activeUpdateList.Count == 0)
                    {
                        cbAutoInstall.Visibility = Visibility.Collapsed;
                    }
                    cbAutoInstall.IsChecked = SharedCommon.AutoInstall ?? true;
                }
            }
            // Runs after ItemsSource points at the refilled lists, so the title and totals reflect
            // this load.
            SetInstallDetails();

            btnRefresh.Visibility = Visibility.Visible;
            gdMainContent.Visibility = Visibility.Visible;
            _mainWindow.ccLoading.Visibility = Visibility.Collapsed;

            // Auto-scan updates
            if ((SharedCommon.ScanMode == ScanType.Weekly) || (SharedCommon.ScanMode == ScanType.Background))
            {
                // Weekly chain: Scan starts a scan, ScanFinished sets Install and reloads, this
                // completion installs, InstallFinished sets Complete and reloads, and that load
                // shuts down if the window is hidden. In background mode, ScanFinished goes
                // straight to Complete.
                if ((SharedCommon.AutoStep == AutoScanStep.Scan) && (!SharedCommon.IsAppCancelled))
                {
                    // The click handlers ignore their arguments, so null is passed.
                    btnRefresh_Click(null, null);
                }

                if ((SharedCommon.AutoStep == AutoScanStep.Install) && (!SharedCommon.IsAppCancelled))
                {
                    btnInstall_Click(null, null);
                }
                
                if ((SharedCommon.AutoStep == AutoScanStep.Complete) || SharedCommon.IsAppCancelled)
                {
                    // A visible window stays open for the user; only a hidden or collapsed one
                    // ends the application.
                    if ((_mainWindow.Visibility == Visibility.Collapsed) || (_mainWindow.Visibility == Visibility.Hidden))
                    {
                        Application.Current.Shutdown();
                    }
                }
            }
            // Cleared only at the end, so an early return for a pending reload keeps the
            // first-load handling for the next completion.
            _isFirstLoad = false;
        }

        /// <summary>
        /// Do the background work
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // load previous data from file first
            var list = FileUtil.LoadFromFile(new List<string>() { SharedCommon.SerialNumberToScan });
            // Runs off the UI thread and touches no controls. When the web call returns true, the
            // list is saved and read back from file so the result matches what was stored. An
            // exception here arrives as e.Error, and the completion shows an empty list.
            if (WebUtil.SaveActionsSizeWithResultUseCDN(list))
            {
                FileUtil.SaveToFile(list, false, SharedCommon.SerialNumberToScan);
                list = FileUtil.LoadFromFile(new List<string>() { SharedCommon.SerialNumberToScan });
            }
            e.Result = list;
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // The scan view is shown in the overlay, and its ScanFinished event continues in
            // UcScanUpdates_ScanFinished.
            var scanUpdates = new ScanUpdates();
            scanUpdates.ScanFinished += UcScanUpdates_ScanFinished;
            _mainWindow.ccOverlay.Content = scanUpdates;
            scanUpdates.StartScan();
        }

        private void UcScanUpdates_ScanFinished(object sender, EventArgs e)
        {
            // Moves the automatic chain forward; in other scan modes AutoStep is left unchanged.
            if (SharedCommon.ScanMode == ScanType.Weekly)
            {
                SharedCommon.AutoStep = AutoScanStep.Install;
            }
            if (SharedCommon.ScanMode == ScanType.Background)
            {
                SharedCommon.AutoStep = AutoScanStep.Complete;
            }
            LoadData();
        }

        /// <summary>
        /// Set pane details
        /// </summary>
        private void SetInstallDetails()
        {
            // The ?? fallback covers the time before the first completion assigns ItemsSource,
            // when both lists count as empty.
            var activeUpdateList = icUpdate.ItemsSource as ObservableCollection<UpdateItemVM> ?? new ObservableCollection<UpdateItemVM>();
            var logUpdateList = icLogUpdate.ItemsSource as ObservableCollection<UpdateItemVM> ?? new ObservableCollection<UpdateItemVM>();

            // The title depends only on the active list, while the no-updates text below needs
            // both lists to be empty.
            tbTitle.Text = (activeUpdateList.Count == 0) ?
                Translations.Instance.GetTranslationFromKey("UPD_No_Updates_available")
                : Translations.Instance.GetTranslationFromKey("UPD_Updates_available");

            tbNoUpdateAvailable.Visibility = (activeUpdateList.Count == 0) && (logUpdateList.Count == 0) ? Visibility.Visible : System.Windows.Visibility.Collapsed;

            double totalSize = 0;
            int totalSelected = 0;

            foreach (var item in activeUpdateList)
            {
                if (item == null || (item.IsSelected && item.IsApplicable))
                {
                    // Only selected, applicable items count. The raw size is parsed in the current
                    // culture, divided by 1024 and rounded to two places; for example "1536" adds
                    // 1.5.
                    double size = string.IsNullOrEmpty(item.SPSizeRaw) ? 0 : Math.Round(double.Parse(item.SPSizeRaw) / 1024, 2);
                    totalSize += size;
                    totalSelected++;
                }
            }

            // Selected log items are counted too, matching the manual install, which also takes
            // selected log items.
            foreach (var item in logUpdateList)
            {
                if (item == null || (item.IsSelected && item.IsApplicable))
                {
                    double size = string.IsNullOrEmpty(item.SPSizeRaw) ? 0 : Math.Round(double.Parse(item.SPSizeRaw) / 1024, 2);
                    totalSize += size;
                    totalSelected++;
                }
            }

            // The translated format takes the selected count as its first argument, and the
            // converted size is appended after it.
            tbDetailsLabel.Text = string.Format(Translations.Instance.GetTranslationFromKey("UPD_Install_updates"), totalSelected)
                                    + FormatUtil.ConvertSize(totalSize.ToString(), null, "{@Y}",
                                    System.Globalization.CultureInfo.CurrentUICulture);

            // Installing is disabled until at least one applicable update is selected.
            epInstall.IsEnabled = totalSelected != 0;
            epLog.Visibility = logUpdateList.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void btnInstall_Click(object sender, RoutedEventArgs e)
        {
            epInstall.IsExpanded = false;
            puRemind.IsOpen = false;

            //Install according to setting
            var updateList = new List<Update>();

            // In weekly mode the user's selection is ignored. Level "2" takes critical updates,
            // level "3" takes critical and recommended ones, and any other level takes none. Only
            // items of type Update are taken.
            if (SharedCommon.ScanMode == ScanType.Weekly)
            {
                if (SharedCommon.InstallLevel == "2")
                {
                    IEnumerable<Update> critical = _activeUpdateList.Where(o => o.ActionItemImportance == ActionImportanceEnum.Critical && o.ActionItemType == ActionTypeEnum.Update).Select(o => o.Update);

                    if (critical != null)
                    {
                        updateList.AddRange(critical.ToList());
                    }
                }

                if (SharedCommon.InstallLevel == "3")
                {
                    IEnumerable<Update> criticalAndRecommended = _activeUpdateList.Where(o => (o.ActionItemImportance == ActionImportanceEnum.Critical || o.ActionItemImportance == ActionImportanceEnum.Recommended) && o.ActionItemType == ActionTypeEnum.Update).Select(o => o.Update);

                    if (criticalAndRecommended != null)
                    {
                        updateList.AddRange(criticalAndRecommended.ToList());
                    }
                }

                // With nothing to install, the finish handler runs directly so the chain still
                // reaches Complete and the reload that may shut down.
                if (updateList.Count == 0)
                {
                    UcInstallUpdate_InstalledFinished(null, null);
                }
            }
            else
            {
                // Manual mode installs the selected items from both lists, with active ones first.
                IEnumerable<Update> selectedUpdates = _activeUpdateList.Where(o => o.IsSelected).Select(o => o.Update);
                IEnumerable<Update> selectedLogUpdates = _logUpdateList.Where(o => o.IsSelected).Select(o => o.Update);

                if (selectedUpdates != null)
                {
                    updateList.AddRange(selectedUpdates.ToList());
                }

                if (selectedLogUpdates != null)
                {
                    updateList.AddRange(selectedLogUpdates.ToList());
                }
            }

            // If nothing is selected outside weekly mode, nothing happens beyond closing the
            // expander and popup.
            if (updateList.Count > 0)
            {
                var installUpdates = new InstallUpdates();
                installUpdates.InstallFinished += new EventHandler(UcInstallUpdate_InstalledFinished);
                _mainWindow.ccOverlay.Content = installUpdates;
                installUpdates.Start(updateList);
            }
        }

        private void UcInstallUpdate_InstalledFinished(object sender, EventArgs e)
        {
            // The completion reads AutoStep only in weekly or background scan modes.
            SharedCommon.AutoStep = AutoScanStep.Complete;
            LoadData();
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            epInstall.IsExpanded = false;
            puRemind.IsOpen = false;

            // remove selected updates forever
            var updateList = new List<Update>();

            // Only selections in the active list are dismissed; selected log items are ignored.
            foreach (var update in _activeUpdateList)
            {
                if (update.IsSelected)
                {
                    Update item = update.Update;
                    // This changes the Update object held by the view model. If the saved status
                    // is read back, the next load no longer sees Detected and moves the item to
                    // the log list.
                    item.Result = IssueResult.PostponeNever;
                    item.PostponeStatus = IssueResult.PostponeNever;
                    item.StatusChangeDate = DateTime.UtcNow;
                    updateList.Add(item);
                }
            }

            // Only the changed updates are passed to SaveToFile.
            FileUtil.SaveToFile(updateList, false, SharedCommon.SerialNumberToScan);

            LoadData();
        }

        private void btnTomorrow_Click(object sender, RoutedEventArgs e)
        {
            PostponeUpdates(IssueResult.Postpone1Day);
        }

        private void btnOneWeek_Click(object sender, RoutedEventArgs e)
        {
            PostponeUpdates(IssueResult.Postpone1Week);
        }

        private void btnOneMonth_Click(object sender, RoutedEventArgs e)
        {
            PostponeUpdates(IssueResult.Postpone1Month);
        }

        /// <summary>
        /// Shared by the three postpone buttons. Like dismissing, it stamps the chosen status and
        /// the UTC time on the selected active updates, saves them and reloads.
        /// </summary>
        private void PostponeUpdates(IssueResult type)
        {
            epInstall.IsExpanded = false;
            puRemind.IsOpen = false;

            var updateList = new List<Update>();

            foreach (var update in _activeUpdateList)
            {
                if (update.IsSelected)
                {
                    Update item = update.Update;
                    item.Result = type;
                    item.PostponeStatus = type;
                    item.StatusChangeDate = DateTime.UtcNow;
                    updateList.Add(item);
                }
            }

            FileUtil.SaveToFile(updateList, false, SharedCommon.SerialNumberToScan);

            LoadData();
        }

        private void btnRemindMe_Click(object sender, RoutedEventArgs e)
        {
            // The popup is also closed by collapsing the install expander, by the mouse leaving
            // it, and by every install, postpone or dismiss action.
            puRemind.IsOpen = !puRemind.IsOpen;
        }

        private void epInstall_Collapsed(object sender, RoutedEventArgs e)
        {
            puRemind.IsOpen = false;
        }

        private void puRemind_MouseLeave(object sender, MouseEventArgs e)
        {
            puRemind.IsOpen = false;
        }

        private void cbAutoInstall_Click(object sender, RoutedEventArgs e)
        {
            // Checking sets level "2", so weekly runs install critical updates only. Unchecking
            // restores the level captured at first load and turns opt-in off only if that level
            // was "0".
            if (cbAutoInstall.IsChecked == true)
            {
                SharedCommon.AutoInstall = true;
                SharedCommon.InstallLevel = "2";
                SharedCommon.OptinString = "true";
            }
            else
            {
                SharedCommon.AutoInstall = false;
                SharedCommon.InstallLevel = _tmpInstallLevel;
                SharedCommon.OptinString = _tmpInstallLevel == "0" ? "false" : "true";
            }
        }

        /// <summary>
        /// Only the checkbox and OptinString change here. AutoInstall and InstallLevel change only
        /// when the user clicks, because setting IsChecked in code does not raise Click.
        /// </summary>
        private void LoadAutoInstall()
        {
            cbAutoInstall.Visibility = Visibility.Visible;
            cbAutoInstall.IsChecked = true;
            SharedCommon.OptinString = "true";
        }
    }
}
