/*
 * Runs one package's installer on a thread-pool task and marks the package FailTimeout if the
 * installer outlasts SharedCommon.UPDATE_INSTALL_TIMEOUT. It then either shows
 * InstallResultOptions and blocks until that returns, or clears the top overlay. The caller fills
 * the title with SetData and waits on StartInstallation. The cancellation source serves only to
 * stop the timeout delay.
 */
using System.CodeDom.Compiler;
using System;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MitaLia.Localization;

/// <summary>
/// LoudInstall.xaml的交互逻辑
/// </summary>
namespace MitaLia
{
    public partial class LoudInstall : UserControl
    {
        private CancellationTokenSource _source;

        /// <summary>
        /// Initializes a new instance of LoudInstall.
        /// </summary>
        public LoudInstall()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Set content.
        /// </summary>
        /// <param name="update">Update item.</param>
        public void SetData(Update update)
        {
            tbTitle.Text = string.Format(Translations.Instance.GetTranslationFromKey("UPD_InstallingUpdate"), update.Symptom);
        }

        /// <summary>
        /// Start install software
        /// </summary>
        /// <param name="update">Install item.</param>
        /// <returns>Install result.</returns>
        internal async Task StartInstallation(Update update)
        {
            // A fresh source per call; cancelling it after the race releases the pending delay
            // when the installer finished first.
            this._source = new CancellationTokenSource();

            var task = InstallSoftware(update);
            
            // WhenAny does not stop the installer: on timeout only the result is set, and the
            // install task is left running.
            if (await Task.WhenAny(task, Task.Delay(SharedCommon.UPDATE_INSTALL_TIMEOUT, this._source.Token)) != task)
            {
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("Loud installation timeout.");
                update.Result = IssueResult.FailTimeout;
            }       
            this._source.Cancel();

            // Loud install result type.
            this.ShowResultOption(update);
        }

        /// <summary>
        /// Install software.
        /// </summary>
        /// <param name="update">Install item.</param>
        /// <returns>Background task.</returns>
        private async Task InstallSoftware(Update update)
        {
            await Task.Run(() =>
            {
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("Save flag in actionlog.");

                // Install with UI.
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("Try to start process.");
                // The value returned by InstallHelper.InstallSoftpaq is not used here.
                InstallHelper.InstallSoftpaq(update, true);
            });
        }

        /// <summary>
        /// Show result option.
        /// </summary>
        /// <param name="update">Install item.</param>
        private void ShowResultOption(Update update)
        {
            // A missing exit code, or any printer driver, sends the outcome to
            // InstallResultOptions. WaitForResult().Wait() blocks this thread until that view
            // completes.
            if (string.IsNullOrEmpty(update.SPExitCode) || update.ActionType == ActionTypeEnum.PrinterDriver)
            {
                InstallResultOptions ucResultOptions = null;
                SharedCommon.UpdateUI(() =>
                {
                    var mainWindow = Application.Current.MainWindow as MainWindow;
                    ucResultOptions = new InstallResultOptions();
                    ucResultOptions.SetData(update);
                    mainWindow.ccTopOverlay.Content = ucResultOptions;
                });

                ucResultOptions.WaitForResult().Wait();
            }
            else
            {
                SharedCommon.UpdateUI(() =>
                {

                    var mainWindow = Application.Current.MainWindow as MainWindow;
                    mainWindow.ccTopOverlay.Content = null;
                });
            }
        }
    }
}
