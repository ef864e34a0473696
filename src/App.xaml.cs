/*
 * Requires an elevated process, copies command-line arguments into SharedCommon, enforces a single
 * instance, and prepares the shared assemblies, data templates, TLS and UI language. It then picks
 * the first window by setting StartupUri. A "reboot" command leads to the reboot popup or a
 * deferred reboot task. Background runs go to update options or the main window. Other runs first
 * check for installed updates still waiting for a restart, then decide whether a fresh scan is
 * due. OnExit saves update results and turns the final state into the exit code. An unhandled
 * exception anywhere ends the process with -1.
 */
using HP.SupportFramework.Common.Utilities;
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows;

namespace MitaLia
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// True when this process won the single-instance check. OnExit saves update results for
        /// the first instance, or for any background run.
        /// </summary>
        private bool _isFirstInstance;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Registered before anything else, so a failure at any later step of startup is still
            // logged and ends the process with -1.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            bool isAdministrator;
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                isAdministrator = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }

            // Without administrator rights the message is shown. Once it is dismissed with OK or
            // Cancel, shutdown is requested with exit code -1.
            if (!isAdministrator)
            {
                MessageBoxResult adminResult = MessageBox.Show("Please run as administrator.");
                if (adminResult == MessageBoxResult.OK || adminResult == MessageBoxResult.Cancel)
                {
                    Current.Shutdown(-1);
                }
            }

            bool isHandleReboot = false;
            // A single argument is a command. "cancel" (any case) marks the app cancelled so it
            // exits at the instance check below, and "reboot" selects the reboot flow. Any other
            // single argument falls through to the normal flow. Two to four arguments get the
            // usage message.
            if (e.Args.Length == 1)
            {
                SharedCommon.IsAppCancelled = String.Compare(e.Args[0], "cancel", true) == 0;
                isHandleReboot = String.Compare(e.Args[0], "reboot", true) == 0;
            }
            else if (e.Args.Length >= 5)
            {
                // Five or more arguments are positional: locale, serial number, last check, next
                // check and client. These may be followed by opt-in, install level, session ID,
                // popup flag and scan mode, each read only if present.
                SharedCommon.Locale = e.Args[0];
                SharedCommon.SerialNumberToScan = e.Args[1];
                // A date that parses is converted to local time and rewritten in the current
                // culture's short date pattern. A date that does not parse leaves the earlier
                // SharedCommon value untouched.
                string datePattern = Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern;
                DateTime lastCheck;
                if (DateTime.TryParse(e.Args[2], out lastCheck))
                {
                    SharedCommon.LastCheck = lastCheck.ToLocalTime().ToString(datePattern);
                }
                DateTime nextCheck;
                if (DateTime.TryParse(e.Args[3], out nextCheck))
                {
                    SharedCommon.NextCheck = nextCheck.ToLocalTime().ToString(datePattern);
                }
                if (e.Args.Length > 4)
                {
                    SharedCommon.Client = e.Args[4];
                }
                if (e.Args.Length > 5)
                {
                    SharedCommon.OptinString = e.Args[5];
                }
                if (e.Args.Length > 6)
                {
                    SharedCommon.InstallLevel = e.Args[6];
                }
                if (e.Args.Length > 7)
                {
                    SharedCommon.SessionID = e.Args[7];
                }
                if (e.Args.Length > 8)
                {
                    SharedCommon.ShowPopup = e.Args[8];
                }
                if (e.Args.Length > 9)
                {
                    // Mode "w" or "b" (any case) selects weekly or background. Any other value
                    // leaves ScanMode as it was.
                    if (String.Compare(e.Args[9], "w", true) == 0)
                    {
                        SharedCommon.ScanMode = ScanType.Weekly;
                    }
                    if (String.Compare(e.Args[9], "b", true) == 0)
                    {
                        SharedCommon.ScanMode = ScanType.Background;
                    }
                }
            }
            else
            {
                MessageBoxResult parameterResult = MessageBox.Show("Please set correct parameters.\r\nFormat: Locale SN LastCheck NextCheck HPSAVersion Optin UpdateOption SessionID Mode(optinal, w=weekly, b=background, default manual)\r\n(eg. \"en-US\" \"G6S0100118\" \"2018-10-8\" \"2010-10-9\" \"HPSA9.2.1.1\" \"True\" \"0\" \"01a0c897-bf49-47e6-b368-6a8592ee15ed\" \"w\")");
                if (parameterResult == MessageBoxResult.OK || parameterResult == MessageBoxResult.Cancel)
                {
                    Current.Shutdown(-1);
                }
            }

            // A second instance exits with -1 unless it is a background run. A cancel command
            // always exits here, before any window or resource is set up.
            _isFirstInstance = SingleInstanceUtil.IsFirstInstance(this);
            if ((!_isFirstInstance && SharedCommon.ScanMode != ScanType.Background) || SharedCommon.IsAppCancelled)
            {
                Environment.Exit(-1);
            }

            List<string> assemblies = new List<string>();
            assemblies.AddRange(new string[] { "HP.SupportFramework.Localization.dll", "HP.SupportFramework.UI.dll", "HP.SupportFramework.Common.dll" });
            HPSACommon.IsHPSA9OrHigher = true;
            CommonAssemblyLoader.Initialize(assemblies);

            ResourceDictionary dataTemplates = new ResourceDictionary();
            // Merged into the application resources so every window can use the shared data
            // templates.
            dataTemplates.Source = new Uri("DataTemplate.xaml", UriKind.Relative);
            Current.Resources.MergedDictionaries.Add(dataTemplates);

            // Enables TLS 1.0, 1.1 and 1.2 for all later web requests made through
            // ServicePointManager in this process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            try
            {
                // The localization library's static UILanguage is set by reflection to the parsed
                // locale. If the assembly, type or property is missing, the resulting exception or
                // null is ignored and startup continues.
                PropertyInfo uiLanguage = Assembly.Load("HP.SupportFramework.Localization")
                    .GetType("HP.SupportFramework.Localization.Translations")
                    .GetProperty("UILanguage", BindingFlags.Static | BindingFlags.Public);
                if (uiLanguage != null)
                {
                    uiLanguage.SetValue(null, SharedCommon.Locale);
                }
            }
            catch
            {
            }

            if (isHandleReboot)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Reboot command: Open reboot popup.", LogUtil.IndentType.None);
                }

                // The popup is wanted when ShowPopup is exactly "true" (case-sensitive) or was not
                // given. Any other value ends the process with 0 and no window.
                if (String.Compare(SharedCommon.ShowPopup, "true") == 0 || String.IsNullOrEmpty(SharedCommon.ShowPopup))
                {
                    // Outside a full-screen app, the reboot window opens in reboot mode. In full
                    // screen the prompt is deferred instead: an existing reboot task is postponed
                    // by one hour, or else a new reboot task is created. The process then exits
                    // with 0.
                    if (!InstallHelper.CheckFullScreen())
                    {
                        SharedCommon.IsRebootMode = true;
                        StartupUri = new Uri("Reboot.xaml", UriKind.Relative);
                    }
                    else
                    {
                        if (ScheduledTaskUtil.DoesHPSATaskExist(SharedCommon.REBOOT_TASK_NAME))
                        {
                            ScheduledTaskUtil.PostponeTask(SharedCommon.REBOOT_TASK_NAME, new TimeSpan(1, 0, 0));
                        }
                        else
                        {
                            ScheduledTaskUtil.CreateRebootTask(1d);
                        }
                        Environment.Exit(0);
                    }
                }
                else
                {
                    Environment.Exit(0);
                }
            }
            else if (SharedCommon.ScanMode == ScanType.Background)
            {
                // Background runs skip the pending-reboot check. Install level "0" opens the
                // update options and any other level opens the main window directly.
                if (SharedCommon.InstallLevel == "0")
                {
                    StartupUri = new Uri("UpdateOptions.xaml", UriKind.Relative);
                }
                else
                {
                    StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
                }
            }
            else
            {
                // Only entries of type Update count here. If any are pending and the system has
                // not restarted since, the app enters reboot mode instead of scanning.
                List<Update> pendingUpdates = FileUtil.LoadPendingUpdates(String.Empty).FindAll(o => o.ActionType == ActionTypeEnum.Update);
                if (pendingUpdates != null && pendingUpdates.Count > 0 && !DetectUtil.IsSystemRestarted())
                {
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Reboot required", LogUtil.IndentType.None);
                    }

                    SharedCommon.IsRebootMode = true;
                    // A weekly run just shuts down, and OnExit turns that into exit code 1 because
                    // reboot mode is set. A manual run shows the reboot popup.
                    if (SharedCommon.ScanMode == ScanType.Weekly)
                    {
                        if (LogUtil.IsDebug)
                        {
                            LogUtil.LogDebugMessage("Weekly scan: end process.", LogUtil.IndentType.None);
                        }
                        Current.Shutdown();
                    }
                    else
                    {
                        if (LogUtil.IsDebug)
                        {
                            LogUtil.LogDebugMessage("Open reboot popup.", LogUtil.IndentType.None);
                        }
                        StartupUri = new Uri("Reboot.xaml", UriKind.Relative);
                    }
                }
                else if (SharedCommon.InstallLevel == "0")
                {
                    StartupUri = new Uri("UpdateOptions.xaml", UriKind.Relative);
                }
                else
                {
                    // Loads the stored data for the requested serial number; this must happen
                    // before CurrentDeviceLastCheck is read on the next line.
                    FileUtil.LoadFromFile(new List<string>() { SharedCommon.SerialNumberToScan });
                    // A scan is started only in manual mode when the last check's date differs
                    // from today's UTC date. For example, a device last checked on an earlier UTC
                    // day opens LoadingScan in manual mode, but MainWindow in weekly mode.
                    bool needScan = SharedCommon.CurrentDeviceLastCheck.Date != DateTime.UtcNow.Date && SharedCommon.ScanMode == ScanType.Manual;

                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage(String.Concat("SharedCommon.CurrentDeviceLastCheck.Date=", SharedCommon.CurrentDeviceLastCheck.Date), LogUtil.IndentType.None);
                    }
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage(String.Concat("DateTime.UtcNow.Date=", DateTime.UtcNow.Date), LogUtil.IndentType.None);
                    }

                    if (needScan)
                    {
                        StartupUri = new Uri("LoadingScan.xaml", UriKind.Relative);
                    }
                    else
                    {
                        StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
                    }
                }
            }

            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("End OnStartup", LogUtil.IndentType.None);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Outside reboot mode, results are saved by the first instance or by any background
            // run. A set cancel flag is cleared and becomes exit code -1. Reboot mode always ends
            // with exit code 1, replacing any code passed to Shutdown.
            if (!SharedCommon.IsRebootMode)
            {
                if (_isFirstInstance || SharedCommon.ScanMode == ScanType.Background)
                {
                    FileUtil.SaveUpdateResult();
                }

                if (SharedCommon.IsAppCancelled)
                {
                    SharedCommon.IsAppCancelled = false;
                    e.ApplicationExitCode = -1;
                }
            }
            else
            {
                e.ApplicationExitCode = 1;
            }

            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("==============MitaLia exit=================", LogUtil.IndentType.None);
            }
            base.OnExit(e);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Details are written only in debug mode: the message and stack, the inner exception
            // if present, and for an SEHException its HRESULT. In every mode the process then ends
            // with -1.
            if (LogUtil.IsDebug)
            {
                Exception exception = e.ExceptionObject as Exception;
                LogUtil.LogDebugMessage(exception.Message, LogUtil.IndentType.None);
                LogUtil.LogDebugMessage(exception.StackTrace, LogUtil.IndentType.None);

                Exception innerException = exception.InnerException;
                if (innerException != null)
                {
                    LogUtil.LogDebugMessage(innerException.Message, LogUtil.IndentType.None);
                    LogUtil.LogDebugMessage(innerException.StackTrace, LogUtil.IndentType.None);
                }

                SEHException sehException = e.ExceptionObject as SEHException;
                if (sehException != null)
                {
                    LogUtil.LogDebugMessage(String.Concat(sehException.HResult, sehException.ToString()), LogUtil.IndentType.None);
                }
            }
            Environment.Exit(-1);
        }
    }
}
