/*
 * Shows a summary after a run of updates. SetData sorts the updates by position and result into
 * successful, failed, cancelled, skipped, unknown and manually stopped groups, binds each group to
 * its list control and collapses the empty sections. The close button removes the summary by
 * clearing the main window's top overlay.
 */
using MitaLia.Localization;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MitaLia {
    /// <summary>
    /// Interaction logic for InstallResult.xaml
    /// </summary>
    public partial class InstallResult : UserControl {
        public InstallResult() {
            InitializeComponent();
        }

        public void SetData(List<Update> list, int currentInstallIndex) {
            List<string> successfulList = new List<string>();
            List<string> failedList = new List<string>();
            List<string> cancelledList = new List<string>();
            List<string> skippedList = new List<string>();
            List<string> unknownList = new List<string>();
            List<string> manualSkippedList = new List<string>();
            bool downloadFailed = false;

            // i is the 1-based position of each item. Items at or below currentInstallIndex were
            // reached and are grouped by Result; later ones were never run and are listed as
            // cancelled whatever their Result. For example, with five updates and
            // currentInstallIndex 3, items 1 to 3 are classified and items 4 and 5 are cancelled,
            // and an index of 0 marks every item cancelled.
            int i = 1;
            foreach (var item in list) {
                if (i <= currentInstallIndex) {
                    if (item.Result == IssueResult.SuccessNoReboot
                        || item.Result == IssueResult.SuccessReboot) {
                        successfulList.Add(item.Symptom);
                    }
                    else if (item.Result == IssueResult.Cancel) {
                        cancelledList.Add(item.Symptom);
                    }
                    else if (item.Result == IssueResult.Skipped) {
                        skippedList.Add(item.Symptom);
                    }
                    else if (item.Result == IssueResult.FailUnknownReturnCode) {
                        // An unknown return code counts as unknown only for Mode "1"; in any other
                        // mode it is reported as a failure.
                        if (item.Mode == "1") {
                            unknownList.Add(item.Symptom);
                        }
                        else {
                            failedList.Add(item.Symptom);
                        }
                    }
                    else if (item.Result == IssueResult.StoppedInstall) {
                        manualSkippedList.Add(item.Symptom);
                    }
                    else {
                        // Any remaining result, FailDownload included, is a failure; a download
                        // failure also shows the separate download-failed message.
                        if (item.Result == IssueResult.FailDownload) {
                            downloadFailed = true;
                        }
                        failedList.Add(item.Symptom);
                    }
                }
                else {
                    cancelledList.Add(item.Symptom);
                }
                i++;
            }

            icCancelledList.ItemsSource = cancelledList;
            icFailedList.ItemsSource = failedList;
            icManualSkippedList.ItemsSource = manualSkippedList;
            icSkippedList.ItemsSource = skippedList;
            icSuccessfulList.ItemsSource = successfulList;
            icUnknownList.ItemsSource = unknownList;

            // A section appears only when its group has at least one entry; the download message
            // is driven by the flag instead of a list.
            spSuccessfulList.Visibility = successfulList.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            spFailedList.Visibility = failedList.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            spCancelledList.Visibility = cancelledList.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            spSkippedList.Visibility = skippedList.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            spUnknownList.Visibility = unknownList.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            spManualSkippedList.Visibility = manualSkippedList.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            tbDownloadFailed.Visibility = downloadFailed ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Setting the main window's overlay content to null takes this summary off the screen.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e) {
            (Application.Current.MainWindow as MainWindow).ccTopOverlay.Content = null;
        }
    }
}
