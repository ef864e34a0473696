using System;
using System.Windows;

namespace MitaLia
{
    /// <summary>
    /// The daily scan at the start of a manual run; opens the main window when it ends.
    /// </summary>
    public partial class LoadingScan : Window
    {
        private Detector _detector;

        public LoadingScan()
        {
            InitializeComponent();
            if (SharedCommon.IsBidirectionalLanguage)
            {
                FlowDirection = FlowDirection.RightToLeft;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (!WebUtil.IsInternetConnected())
            {
                OpenMainWindow(DaiyScanResult.NoInternet);
                return;
            }
            // The same choice of detector as ScanUpdates makes.
            if (SharedCommon.SerialNumberToScan == DeviceUtil.GetCurrentPCSerialNumber())
            {
                _detector = new PCUpdateDetector();
            }
            else
            {
                _detector = new PrinterUpdateDetector();
            }
            _detector.Completed += Detector_Completed;
            _detector.RunAll();
        }

        private void Detector_Completed(object sender, ScanResultEventArgs e)
        {
            if (!e.IsCancelled)
            {
                Dispatcher.Invoke(new Action(() => OpenMainWindow(DaiyScanResult.Succeed)));
            }
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            btnStop.IsEnabled = false;
            if (_detector != null)
            {
                _detector.Completed -= Detector_Completed;
                _detector.Stop();
            }
            OpenMainWindow(DaiyScanResult.Stopped);
        }

        /// <summary>
        /// Opens the main window as UpdateOptions does, then closes this one.
        /// </summary>
        private void OpenMainWindow(DaiyScanResult result)
        {
            var mainWindow = new MainWindow(result);
            Application.Current.MainWindow = mainWindow;
            mainWindow.Show();
            Close();
        }
    }
}
