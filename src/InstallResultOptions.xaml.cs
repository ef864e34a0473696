/*
 * Asks the user how one update's installation ended and stores the answer in that update's Result.
 * SetData must run first to bind the update and set the title. The caller then awaits
 * WaitForResult, which completes when Skip or Next is clicked, after the control has been cleared
 * from the main window's overlay. Next stays disabled until a radio button is checked.
 */
using System;
using MitaLia.Localization;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;

namespace MitaLia {
    /// <summary>
    /// Interaction logic for InstallResultOptions.xaml
    /// </summary>
    public partial class InstallResultOptions : UserControl {
        Update _update;
        /// <summary>
        /// A button handler completes this once and WaitForResult awaits it; calling SetResult on a
        /// completed source throws InvalidOperationException, so each instance records one answer.
        /// </summary>
        TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

        public InstallResultOptions() {
            InitializeComponent();
        }

        public void SetData(Update update) {
            _update = update;
            // The translated format string gets the update's Symptom as its only argument.
            tbTitle.Text = string.Format(Translations.Instance.GetTranslationFromKey("UPD_Installation_Results"), update.Symptom);
            btnNext.IsEnabled = false;
        }

        public async Task WaitForResult() {
            await tcs.Task;
        }

        private void btnSkip_Click(object sender, RoutedEventArgs e) {
            _update.Result = IssueResult.StoppedInstall;
            (Application.Current.MainWindow as MainWindow).ccTopOverlay.Content = null;
            tcs.SetResult(true);
        }

        private void btnNext_Click(object sender, RoutedEventArgs e) {

            // The radio checks run in order, and each one that is checked overwrites Result. For a
            // printer driver, Unknown records an unknown return code. For other updates whose
            // Result is still SuccessNoReboot or the enum default, PCUpdateDetector.RunSingle is
            // run on the update's Guid; true changes Result to FailInvalidDetailFile, and false
            // leaves it unchanged.
            if (rbSuccess.IsChecked == true) {
                _update.Result = IssueResult.SuccessNoReboot;
            }
            if (rbFailed.IsChecked == true) {
                _update.Result = IssueResult.FailInstall;
            }
            if (rbUnknown.IsChecked == true) {
                if (_update.ActionType == ActionTypeEnum.PrinterDriver) {
                    _update.Result = IssueResult.FailUnknownReturnCode;
                } else if (_update.Result == IssueResult.SuccessNoReboot || _update.Result == default(IssueResult)) {
                    if (LogUtil.IsDebug) { LogUtil.LogDebugMessage("Start validation. ", LogUtil.IndentType.None); }
                    Boolean validationResult = (new PCUpdateDetector()).RunSingle(_update.Guid);
                    if (LogUtil.IsDebug) { LogUtil.LogDebugMessage("Validation result is " + validationResult, LogUtil.IndentType.None); }
                    if (validationResult) {
                        _update.Result = IssueResult.FailInvalidDetailFile;
                    }                    
                }
            }
            // For an update marked as a BIOS exception, a reported success is stored as
            // SuccessReboot instead of SuccessNoReboot.
            if (_update.IsBiosException) {
                if (rbSuccess.IsChecked == true) {
                    _update.Result = IssueResult.SuccessReboot;
                }
            }
           
            (Application.Current.MainWindow as MainWindow).ccTopOverlay.Content = null;
            tcs.SetResult(true);
        }

        /// <summary>
        /// Checking any radio button wired to this handler enables Next, so an answer is always
        /// chosen before Next can be clicked.
        /// </summary>
        private void rb_Checked(object sender, RoutedEventArgs e) {
            btnNext.IsEnabled = true;
        }
    }
}
