/*
 * Runs one update scan off the UI thread and shows its progress as numbered steps in the ucScan
 * control. StartScan starts a BackgroundWorker whose DoWork picks a PC or printer detector by
 * comparing the serial number to scan with this PC's, subscribes to its progress and completion
 * events, and runs it. Progress messages carrying the markers [2] to [5] move the step display,
 * and completion moves it to step 6, raises ScanFinished and either closes the overlay or shows
 * the Next button. The worker's completed handler ends the scan as failed when DoWork throws, and
 * every control change goes through the dispatcher because the handlers may run on the worker
 * thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MitaLia
{
    /// <summary>
    /// Interaction logic for ScanUpdates.xaml
    /// </summary>
    public partial class ScanUpdates : UserControl
    {
        public event EventHandler ScanFinished;

        /// <summary>
        /// Created on the worker thread in Worker_DoWork and read on the UI thread by the Stop
        /// button and the completed handler; it stays null until DoWork assigns it.
        /// </summary>
        private Detector _detector;

        public ScanUpdates()
        {
            InitializeComponent();

            tbTitle.Text = MitaLia.Localization.Translations.Instance.GetTranslationFromKey("UPD_Checking");
            btnNext.Visibility = Visibility.Hidden;
            // Step 1 is current from the start; every later step is set through UpdateUIStep.
            ucScan.ExcutingStep = 1;
        }


        internal void StartScan()
        {
            // Each call makes a new worker, and the detector its DoWork creates replaces
            // _detector. DoWork runs on a thread-pool thread, so nothing it calls may touch
            // controls directly.
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += Worker_DoWork;
            worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// A detector that could not be made or started ends the scan as failed, unless the scan
        /// has already reported its end (step 6).
        /// </summary>
        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // ExcutingStep is 6 only after Detector_Completed has handled a run that was not
            // cancelled, so this check keeps an already finished scan from being ended a second
            // time.
            if (e.Error != null && ucScan.ExcutingStep != 6)
            {
                if (_detector != null)
                {
                    // Detaching first means a Completed event the detector raises later can no
                    // longer reach this control.
                    _detector.Completed -= Detector_Completed;
                }
                Detector_Completed(this, new ScanResultEventArgs(new List<Update>(), true, false));
            }
        }

        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // A serial number equal to this PC's selects the PC detector; any other value, null
            // included, selects the printer detector.
            string currentPCSerialNumber = DeviceUtil.GetCurrentPCSerialNumber(); 
            if (SharedCommon.SerialNumberToScan == currentPCSerialNumber)
            {
                _detector = new PCUpdateDetector();
            }
            else
            {
                _detector = new PrinterUpdateDetector();
            }
            _detector.Completed += Detector_Completed;
            _detector.ProgessChanged += Detector_ProgessChanged;
            // An exception thrown here or by the weekly printer pass comes back as e.Error in
            // Worker_RunWorkerCompleted.
            _detector.RunAll();
            // In weekly mode a pass over all printers follows the main detector's run, on the same
            // worker thread.
            if (SharedCommon.ScanMode == ScanType.Weekly)
            {
                DetectUtil detectUtil = new DetectUtil();
                detectUtil.DetectAllPrintersUpdates();
            }
        }

        private void Detector_ProgessChanged(object sender, ScanProgressEventArgs e)
        {
            // [2]  from Detector.cs
            if (e.Progress.Contains("[2]"))
            {
                this.UpdateUIStep(2, WebUtil.IsInternetConnected());
            }
            // [3] from PCUpdateDetector.cs
            if (e.Progress.Contains("[3]"))
            {
                this.UpdateUIStep(3, e.Status);
            }
            // [4] frm ModelPackDirver.cs
            if (e.Progress.Contains("[4]"))
            {
                this.UpdateUIStep(4, e.Status);
            }
            // [5] from PrinterUpdateDetector.cs
            if (e.Progress.Contains("[5]"))
            {
                this.UpdateUIStep(5, e.Status);
            }
        }

        private void Detector_Completed(object sender, ScanResultEventArgs e)
        {
            //if scan not canceled, update syste group with final step successe and invode scan finished event
            if (!e.IsCancelled)
            {
                // Step 6 with true marks step 5 as succeeded.
                UpdateUIStep(6, true);
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        // Subscribers hear of the end before the title and the overlay change.
                        if (ScanFinished != null)
                        {
                            ScanFinished(this, null);
                        }
                        tbTitle.Text = MitaLia.Localization.Translations.Instance.GetTranslationFromKey("UPD_Completed");
                        //when successful with no failed step, or in weekly or background scan, directly return to the main page without further actions
                        if (((e.IsFailed == false) && (ucScan.FailStep == 0)) || (SharedCommon.ScanMode == ScanType.Weekly) ||
                            (SharedCommon.ScanMode == ScanType.Background))
                        {
                            ((MainWindow)Application.Current.MainWindow).ccOverlay.Content = null;
                        }
                        else
                        {
                            btnNext.Visibility = Visibility.Visible;
                            btnStop.Visibility = Visibility.Hidden;
                        }
                    }));
            }
        }

        private void UpdateUIStep(int excuteStep, Boolean lastStepStatus)
        {
            // Invoke waits until the UI thread has applied the update, so steps are shown in the
            // order they were reported. The status belongs to the step before the new one:
            // UpdateUIStep(3, false) makes step 3 current and sets FailStep to 2.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    ucScan.ExcutingStep = excuteStep;
                    if (lastStepStatus)
                    {
                        ucScan.SuccessStep = excuteStep - 1;
                    }
                    else
                    {
                        ucScan.FailStep = excuteStep - 1;
                    }

                }));
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).ccOverlay.Content = null;
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            // The detector is null while Worker_DoWork has not created it yet.
            if (_detector != null)
            {
                _detector.Stop();
            }
            ((MainWindow)Application.Current.MainWindow).ccOverlay.Content = null;
        }
    }
}
