/*
 * Creates, queries, starts, stops, postpones and deletes Windows Task Scheduler tasks kept in one
 * vendor folder, through the Task Scheduler COM interfaces. Each public operation builds its own
 * scheduler object, connects it, looks up the folder, and then acts on the named task. The
 * task-altering operations catch and swallow failures or log them; the exception is PostponeTask,
 * whose connect and root-folder lookup run outside any try. Dates sent to the scheduler go through
 * the getLocalizedDate and getLocalizedDateString helpers, which emit fixed-pattern en-US strings
 * whatever the thread culture. createTask holds the trigger and settings rules: expiry, time
 * limits, delays, retries and the group the task is registered for all depend on substrings of the
 * executable path and arguments.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MitaLia
{
    /// <summary>
    /// The class handles creation and deletion of scheduled tasks
    /// </summary>
    class ScheduledTaskUtil
    {
        /// <summary>
        /// Shared by CreateRebootTask, which builds the executable path from it, and by createTask,
        /// which sets it as the working directory of every action it creates.
        /// </summary>
        private static string _workingDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\HP\\HP Support Framework\\Resources\\MitaLia";
        /// <summary>
        /// When non-empty, createTask uses this value instead of the two-hour logon delay for the
        /// taskbar task, so it must be a Task Scheduler duration string.
        /// </summary>
        private static string _CustomArgument = null;

        /// <summary>
        /// connect to task scheduler
        /// </summary>
        /// <param name="tasks"></param>
        private static void connectSched(TaskSchedulerClass tasks)
        {
            // Four nulls connect to the local machine as the current user; every folder lookup
            // below needs a connected scheduler.
            tasks.Connect(null, null, null, null);
        }

        /// <summary>
        /// checks whether HPSA task exists
        /// </summary>
        /// <param name="taskName">task to be checked</param>
        /// <returns>true/false</returns>
        internal static bool DoesHPSATaskExist(string taskName)
        {
            // Looks only in the vendor subfolder, so a task with the same name in any other folder
            // reports false.
            return DoesTaskExist(taskName, "\\HP\\HP Support Assistant");
        }

        /// <summary>
        /// checks whether task exists
        /// </summary>
        /// <param name="strName">task to be checked</param>
        /// <param name="taskFolder">folder inside task scheduler to be checked</param>
        /// <returns>true/false</returns>
        internal static bool DoesTaskExist(string strName, string taskFolder)
        {
            // The scheduler's GetFolder throws rather than returning null when the folder is
            // missing, so the catch below is the usual path for an absent folder as well as for a
            // failed connection.
            try
            {
                TaskSchedulerClass sched = new TaskSchedulerClass();
                if (!sched.Connected)
                    connectSched(sched);

                ITaskFolder folder = sched.GetFolder(taskFolder);
                if (folder != null)
                {
                    if (folder.GetTask(strName) != null)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                // Any failure, including access denied or COM errors, is reported the same way as
                // a missing task.
                return false; //error - task does not exist
            }
        }

        /// <summary>
        /// stops running task
        /// </summary>
        /// <param name="strName">task to be stopped</param>
        internal static void StopTask(string strName)
        {
            // Every failure is swallowed, so callers cannot tell a stopped task from one that was
            // never found.
            try
            {
                TaskSchedulerClass sched = new TaskSchedulerClass();
                if (!sched.Connected)
                    connectSched(sched);

                ITaskFolder folder = null;
                folder = sched.GetFolder("\\HP\\HP Support Assistant");

                if (folder != null)
                {
                    IRegisteredTask task = folder.GetTask(strName);
                    if (task != null)
                    {
                        // Only a running or queued instance is stopped; a ready or disabled task
                        // is left alone.
                        if (task.State == TaskState.Running || task.State == TaskState.Queued)
                        {
                            // The argument is the reserved flags value, which the scheduler
                            // expects to be zero.
                            task.Stop(0);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// start task if not running
        /// </summary>
        /// <param name="strName">task to be started</param>
        internal static void StartTask(string strName)
        {
            // Failures are swallowed, so a missing folder or task is a silent no-op.
            try
            {
                TaskSchedulerClass sched = new TaskSchedulerClass();
                if (!sched.Connected)
                    connectSched(sched);

                ITaskFolder folder = null;
                folder = sched.GetFolder("\\HP\\HP Support Assistant");

                if (folder != null)
                {
                    IRegisteredTask task = folder.GetTask(strName);
                    if (task != null)
                    {
                        // A running task is not started again, and a disabled task never starts
                        // because neither Ready nor Queued matches.
                        if (task.State == TaskState.Ready || task.State == TaskState.Queued)
                        {
                            // A null parameter list runs the action with the arguments stored in
                            // its definition.
                            task.Run(null);
                        }
                    }
                }                
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// delete task
        /// </summary>
        /// <param name="strName">task to be deleted</param>
        internal static void DeleteTask(string strName)
        {
            // The COM path is tried first; if it throws, the task is removed by running schtasks
            // instead.
            try
            {
                TaskSchedulerClass sched = new TaskSchedulerClass();
                if (!sched.Connected)
                    connectSched(sched);
                ITaskFolder folder = null;
                folder = sched.GetFolder("\\HP\\HP Support Assistant");

                if (folder != null)
                {
                    // Checking first avoids the exception DeleteTask would raise for an absent
                    // task, which would otherwise send a simple miss into the schtasks fallback.
                    if (folder.GetTask(strName) != null)
                        folder.DeleteTask(strName, 0);
                }                
            }
            catch
            {
                // Double quotes are stripped because the name is placed inside a quoted /TN
                // argument; for example a name containing a quote mark would otherwise end that
                // quoted argument early.
                string safeName = (strName ?? string.Empty).Replace("\"", string.Empty);

                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = Environment.GetEnvironmentVariable("windir") + @"\system32\SCHTASKS.exe";
                // /F forces the delete without a confirmation prompt, which a hidden process could
                // not answer.
                info.Arguments = "/Delete /TN \"\\HP\\HP Support Assistant\\" + safeName + "\" /F";
                info.CreateNoWindow = true;
                info.WindowStyle = ProcessWindowStyle.Hidden;

                // A running instance is stopped before schtasks is started; StopTask swallows its
                // own errors, so this cannot abort the fallback.
                StopTask(strName);

                Process process = new Process() { StartInfo = info };
                // The call blocks until schtasks exits; its exit code is not read, so a failed
                // delete goes unreported.
                process.Start();
                process.WaitForExit();
                process.Dispose();
            }
        }

        /// <summary>
        /// Postpones the start of a task
        /// </summary>
        /// <param name="taskName">task name of task to be postponed</param>
        /// <param name="timeToPostpone">time to add to the task start</param>
        internal static void PostponeTask(string taskName, TimeSpan timeToPostpone)
        {
            // Unlike the other operations, this connect and the root lookup below are outside a
            // try, so their exceptions reach the caller.
            TaskSchedulerClass sched = new TaskSchedulerClass();

            if (!sched.Connected)
                connectSched(sched);

            ITaskFolder rootFolder = sched.GetFolder("\\");
            ITaskFolder workFolder = null;

            try
            {
                // A missing folder makes GetFolder throw, and the catch creates it so workFolder
                // is set before re-registration.
                workFolder = rootFolder.GetFolder(@"\HP\HP Support Assistant");
            }
            catch
            {
                workFolder = rootFolder.CreateFolder(@"\HP\HP Support Assistant", null);
            }

            try
            {
                ITaskFolder folder = sched.GetFolder("\\HP\\HP Support Assistant");

                if (folder != null)
                {
                    IRegisteredTask task = folder.GetTask(taskName);
                    if (task != null)
                    {
                        var definition = task.Definition;

                        // The check only proves that a trigger exists; Triggers[1] is then the
                        // first trigger, because this COM collection is indexed from 1.
                        if (definition.Triggers.Count > 0)
                        {
                            // The stored start boundary string is parsed, shifted and written back
                            // in the scheduler pattern; for example a boundary at 10:00 postponed
                            // by 30 minutes becomes 10:30.
                            definition.Triggers[1].StartBoundary = getLocalizedDateString(getLocalizedDate(definition.Triggers[1].StartBoundary).Add(timeToPostpone));
                            // Re-registering with CreateOrUpdate replaces the stored task; the
                            // definition's principal user id is passed as the group name because
                            // the logon type is Group.
                            workFolder.RegisterTaskDefinition(taskName, definition, (int)TaskCreation.CreateOrUpdate, definition.Principal.UserId, null, TaskLogonType.Group, ""); //update task
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged only when debug logging is on; otherwise a failed postpone
                // leaves the task unchanged without any sign.
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("exception in PostponeTask: " + ex.Message);
            }
        }

        /// <summary>
        /// creates schedule task  to run after provided hours
        /// </summary>
        /// <param name="hoursToPostpone">after hours this task will run once</param>
        internal static void CreateRebootTask(double hoursToPostpone)
        {
            string strExePath = _workingDir + "\\MitaLia.exe";            
            string strExeArgs = "Reboot";
            // The start is now plus the given hours; for example 1.5 gives a one-shot time trigger
            // 90 minutes from now.
            string strNextTime = getLocalizedDateString(getLocalizedDate().AddHours(hoursToPostpone));

            // Both the signature check and the path check must pass, otherwise no task is created
            // and nothing is reported. The day-of-week argument is 0 because a time trigger
            // ignores it.
            if (FileValidator.VerifyHPSignature(strExePath) && FileValidator.VerifyFilePath(strExePath))
                createTask(true, SharedCommon.REBOOT_TASK_NAME, "Some operation need to reboot system", strNextTime, 0, TaskTriggerType.Time, strExePath, strExeArgs); 
        }              

        /// <summary>
        /// gets the task day of week for the scan day setting
        /// </summary>
        /// <returns>day of week flag</returns>
        private static short getScanDayOfWeek()
        {
            // Maps the stored scan-day setting to the scheduler's day-of-week bit flag used by
            // weekly triggers.
            switch (SharedCommon.ScanDayofWeekSetting)
            {
                case (int)SharedCommon.DayOfWeek.Sunday:
                    return ((int)TaskDayOfWeek.Sunday);
                case (int)SharedCommon.DayOfWeek.Monday:
                    return ((int)TaskDayOfWeek.Monday);
                case (int)SharedCommon.DayOfWeek.Tuesday:
                    return ((int)TaskDayOfWeek.Tuesday);
                case (int)SharedCommon.DayOfWeek.Wednesday:
                    return ((int)TaskDayOfWeek.Wednesday);
                case (int)SharedCommon.DayOfWeek.Thursday:
                    return ((int)TaskDayOfWeek.Thursday);
                case (int)SharedCommon.DayOfWeek.Friday:
                    return ((int)TaskDayOfWeek.Friday);
                case (int)SharedCommon.DayOfWeek.Saturday:
                    return ((int)TaskDayOfWeek.Saturday);
                default:
                    // Any unrecognised setting value falls back to Wednesday, so the result is
                    // always a single-day flag.
                    return ((int)TaskDayOfWeek.Wednesday);
            }
        }

        /// <summary>
        /// This method get the localized Date string
        /// </summary>
        /// <returns>current date</returns>
        private static DateTime getLocalizedDate()
        {
            // The current-culture check only decides whether sub-second precision is dropped; both
            // branches return the current local time unchanged in calendar terms, since a DateTime
            // carries no culture.
            try
            {
                //Save the localized time
                //Assign the culture to en-US
                if (Thread.CurrentThread.CurrentCulture.ToString().StartsWith("ar"))
                {
                    DateTime dateToConvert = Convert.ToDateTime(DateTime.Now);
                    CultureInfo currCultureInfo = new CultureInfo("en-US", false);
                    // Rebuilding from year to second drops milliseconds, so the value has whole
                    // seconds only.
                    dateToConvert = new DateTime(dateToConvert.Year, dateToConvert.Month, dateToConvert.Day, dateToConvert.Hour, dateToConvert.Minute, dateToConvert.Second);
                    return Convert.ToDateTime(dateToConvert, currCultureInfo.DateTimeFormat);
                }
	            else
	            {
		            // Converting a DateTime with a format provider returns the same value, so here
		            // milliseconds are kept.
		            return Convert.ToDateTime(DateTime.Now, new CultureInfo("en-US"));
	            }
            }
            catch (Exception exp)
            {
                return Convert.ToDateTime(DateTime.Now, new CultureInfo("en-US"));
            }
        }

        /// <summary>
        /// This method get the localized Date string
        /// </summary>
        /// <param name="date">date to convert</param>
        /// <returns>converted date</returns>
        private static DateTime getLocalizedDate(DateTime date)
        {
            // Same rule as the parameterless overload, applied to a supplied date instead of the
            // current time.
            try
            {
                //Save the localized time
                //Assign the culture to en-US
                if (Thread.CurrentThread.CurrentCulture.ToString().StartsWith("ar"))
                {
                    DateTime dateToConvert = Convert.ToDateTime(date);
                    CultureInfo currCultureInfo = new CultureInfo("en-US", false);
                    dateToConvert = new DateTime(dateToConvert.Year, dateToConvert.Month, dateToConvert.Day, dateToConvert.Hour, dateToConvert.Minute, dateToConvert.Second);
                    return Convert.ToDateTime(dateToConvert, currCultureInfo.DateTimeFormat);
                }
                else
                {
                    return Convert.ToDateTime(date, new CultureInfo("en-US"));
                }
            }
            catch (Exception exp)
            {
                return Convert.ToDateTime(date, new CultureInfo("en-US"));
            }
        }

        /// <summary>
        /// This method get the localized Date string
        /// </summary>
        /// <param name="dateTimeStr">date string to convert</param>
        /// <returns>converted date</returns>
        internal static DateTime getLocalizedDate(string dateTimeStr)
        {
            // Parses a date string from the scheduler; under an Arabic-prefixed culture the first
            // parse uses the thread culture, otherwise it uses en-US.
            try
            {
                //Save the localized time
                //Assign the culture to en-US
                if (Thread.CurrentThread.CurrentCulture.ToString().StartsWith("ar"))
                {
                    // Convert.ToDateTime with no provider parses using the current thread culture.
                    DateTime dateToConvert = Convert.ToDateTime(dateTimeStr);
                    CultureInfo currCultureInfo = new CultureInfo("en-US", false);
                    dateToConvert = new DateTime(dateToConvert.Year, dateToConvert.Month, dateToConvert.Day, dateToConvert.Hour, dateToConvert.Minute, dateToConvert.Second);
                    return Convert.ToDateTime(dateToConvert, currCultureInfo.DateTimeFormat);
                }
                else
                {
                    // The en-US parse reads the scheduler's year-month-day pattern, for example
                    // the strings produced by getLocalizedDateString.
                    return Convert.ToDateTime(dateTimeStr, new CultureInfo("en-US"));
                }
            }
            catch (Exception exp)
            {
                // The retry uses en-US; if this parse also fails, the exception leaves the method.
                return Convert.ToDateTime(dateTimeStr, new CultureInfo("en-US"));
            }
        }

        /// <summary>
        /// This method get the localized Date string
        /// </summary>
        /// <param name="dt">date to format</param>
        /// <returns>formatted date string</returns>
        internal static string getLocalizedDateString(DateTime dt)
        {
            // The pattern gives year-month-day, a literal T, then a 24-hour time with no offset,
            // which the scheduler reads as local time; en-US keeps Gregorian calendar and Latin
            // digits whatever the thread culture.
            try
            {
                //Save the localized time
                //Assign the culture to en-US                
                if (Thread.CurrentThread.CurrentCulture.ToString().StartsWith("ar"))
                {
                    CultureInfo currCultureInfo = new CultureInfo("en-US", false);
                    return dt.ToString("yyyy-MM-ddTHH:mm:ss", currCultureInfo.DateTimeFormat);
                }
                else
                {
                    return dt.ToString("yyyy-MM-ddTHH:mm:ss", new CultureInfo("en-US"));
                }
            }
            catch (Exception exp)
            {
                // On failure only the date part is formatted, so the time becomes midnight.
                return dt.Date.ToString("yyyy-MM-ddTHH:mm:ss", new CultureInfo("en-US"));
            }
        }

        /// <summary>
        /// This method creates a padded 2-digit time stamp string from a given 0-59 integer value
        /// </summary>
        /// <param name="iVal">value to pad</param>
        /// <returns>padded string</returns>
        private static string padToTwoDigits(int iVal)
        {
            // Works for 0 to 59 as documented; for example 7 becomes "07" and 42 stays "42".
            string strVal = iVal.ToString();

            if (!String.IsNullOrEmpty(strVal))
            {
                if (strVal.Length == 1)
                {
                    strVal = "0" + strVal;
                }
            }
            else
            {
                // int.ToString never returns an empty string, so this branch is not reached for
                // any input.
                strVal = "00";
            }
            return strVal;
        }

        /// <summary>
        /// create scheduled task
        /// </summary>
        /// <param name="isAdmin">run with highest privileges</param>
        /// <param name="strName">task name</param>
        /// <param name="strDescription">task description</param>
        /// <param name="strStartTime">start boundary</param>
        /// <param name="shrDOW">days of week for weekly trigger</param>
        /// <param name="trigType">trigger type</param>
        /// <param name="strExePath">executable to run</param>
        /// <param name="strExeArgs">executable arguments</param>
        private static void createTask(bool isAdmin, string strName, string strDescription, string strStartTime, short shrDOW, TaskTriggerType trigType, string strExePath, string strExeArgs)
        {
            try
            {
                TaskSchedulerClass sched = new TaskSchedulerClass();
                // One captured time is the base for every expiry below, so all offsets in one call
                // share the same reference point.
                DateTime localizedDateTime = getLocalizedDate();

                // The default expiry is eight years ahead; the packages case and the logon taskbar
                // case override it before their triggers read it.
                string strExpireTime = getLocalizedDateString(localizedDateTime.AddYears(8));
                connectSched(sched);
                ITaskDefinition task = sched.NewTask(0);
                task.Settings.WakeToRun = false;

                if (strExeArgs.Contains("/SetSchedule"))
                {
                    strExpireTime = getLocalizedDateString(localizedDateTime.AddYears(8));
                }

                if (strExeArgs.Contains("/GetPackages"))
                {
                    // A packages task expires two hours after creation, and its run is
                    // hard-terminated after one minute (PT1M is an ISO 8601 duration).
                    strExpireTime = getLocalizedDateString(localizedDateTime.AddHours(2));
                    task.Settings.AllowHardTerminate = true;
                    task.Settings.ExecutionTimeLimit = "PT1M";
                }
                else
                {
                    // Every other task may run for up to 24 hours before the scheduler stops it.
                    task.Settings.ExecutionTimeLimit = "PT24H";
                }

                task.Settings.StopIfGoingOnBatteries = false;
                task.Settings.DisallowStartIfOnBatteries = false;

                // Every task starts at the highest run level; the registration step below lowers
                // it to LUA only for the user-group tasks when isAdmin is false.
                task.Principal.RunLevel = TaskRunLevel.Highest; //run as an Administrator

                task.RegistrationInfo.Author = "Example Vendor";
                task.RegistrationInfo.Date = getLocalizedDateString(getLocalizedDate());
                task.RegistrationInfo.Description = strDescription;
                task.Settings.Compatibility = TaskCompatibility.V2;
                task.Settings.StartWhenAvailable = true;
                task.Settings.Enabled = true;

                // A single execute action is created, running the given path and arguments from
                // the shared working directory.
                IExecAction action = (IExecAction)task.Actions.Create(TaskActionType.Execute);
                action.Id = "Action";
                action.Path = strExePath;
                action.Arguments = strExeArgs;
                action.WorkingDirectory = _workingDir;

                //Add trigger
                switch (trigType)
                {
                    case TaskTriggerType.Time:
                        {
                            var timeTrig = (ITimeTrigger)task.Triggers.Create(trigType);
                            timeTrig.Id = "Time";
                            timeTrig.StartBoundary = strStartTime;
                            timeTrig.EndBoundary = strExpireTime;
                            if (strExePath.Contains("HPSSFUpdater.exe"))
                                timeTrig.EndBoundary = getLocalizedDateString(localizedDateTime.AddHours(8));
                            task.Settings.RunOnlyIfIdle = false;
                            task.Settings.IdleSettings.RestartOnIdle = false;
                            task.Settings.IdleSettings.StopOnIdleEnd = false;
                        }
                        break;
                    case TaskTriggerType.Weekly:
                        {
                            var weeklyTrig = (IWeeklyTrigger)task.Triggers.Create(trigType);
                            weeklyTrig.Id = "Weekly";
                            weeklyTrig.DaysOfWeek = shrDOW;
                            weeklyTrig.StartBoundary = strStartTime;
                            weeklyTrig.EndBoundary = strExpireTime;                            
                            // The scheduler adds a random delay of up to 60 minutes to each weekly
                            // start.
                            weeklyTrig.RandomDelay = "PT60M";
                            task.Settings.RunOnlyIfIdle = false;
                            task.Settings.IdleSettings.RestartOnIdle = false;
                            task.Settings.IdleSettings.StopOnIdleEnd = false;
                            // Analysis runs require a network and retry up to 8 times at 30-minute
                            // intervals, so at most four extra hours after a failed start.
                            if (strExeArgs.Contains("/L Analysis"))
                            {
                                task.Settings.RunOnlyIfNetworkAvailable = true;
                                task.Settings.RestartCount = 8;
                                task.Settings.RestartInterval = "PT30M";
                            }
                        }
                        break;
                    case TaskTriggerType.Daily:
                        {
                            var dailyTrigger = (IDailyTrigger)task.Triggers.Create(trigType);
                            dailyTrigger.Id = "Daily";
                            dailyTrigger.StartBoundary = strStartTime;
                            dailyTrigger.EndBoundary = strExpireTime;
                            dailyTrigger.DaysInterval = 1;
                            dailyTrigger.RandomDelay = "PT60M";
                            task.Settings.RunOnlyIfIdle = false;
                            task.Settings.IdleSettings.RestartOnIdle = false;
                            task.Settings.IdleSettings.StopOnIdleEnd = false;
                            if (strExeArgs.Contains("/L Analysis"))
                            {
                                task.Settings.RunOnlyIfNetworkAvailable = true;
                                // The daily analysis task retries up to 48 times, 30 minutes
                                // apart, which covers up to 24 hours.
                                task.Settings.RestartCount = 48;
                                task.Settings.RestartInterval = "PT30M";
                            }
                            else if (string.Compare(strName, "First Boot", true) == 0)
                            {
                                task.Settings.RestartInterval = "PT30M";
                                task.Settings.RestartCount = 8;
                                task.Settings.StartWhenAvailable = true;
                            }
                        }
                        break;
                    case TaskTriggerType.Logon:
                        {
                            var logonTrigger = (ILogonTrigger)task.Triggers.Create(trigType);
                            // An exact match is needed here, unlike the Contains tests elsewhere,
                            // so extra arguments skip this branch.
                            if (strExeArgs == "/SetTaskbarTask")
                            {
                                logonTrigger.Delay = "PT2H"; //2 hours in future to task start after user login
                                if (!String.IsNullOrEmpty(_CustomArgument))
                                    logonTrigger.Delay = _CustomArgument;

                                strExpireTime = getLocalizedDateString(localizedDateTime.AddYears(10));
                            }
                            else if (string.Compare(strName, "First Boot", true) == 0)
                            {
                                task.Settings.RestartInterval = "PT30M";
                                task.Settings.RestartCount = 8;
                                task.Settings.StartWhenAvailable = true;
                                logonTrigger.Delay = "PT1H";//1 hr in future to task start after user login for firstboot.
                            }
                            else
                            {
                                // Any other logon task starts four minutes after the user logs on.
                                logonTrigger.Delay = "PT4M"; //4 mins in future to task start after user login
                            }
                            logonTrigger.StartBoundary = strStartTime;
                            logonTrigger.EndBoundary = strExpireTime;
                            task.Settings.IdleSettings.RestartOnIdle = false;
                            task.Settings.IdleSettings.StopOnIdleEnd = false;
                            // This overwrites StartWhenAvailable set earlier, so for logon tasks
                            // it is true only for the First Boot name.
                            task.Settings.StartWhenAvailable = string.Compare(strName, "First Boot", true) == 0;
                            task.Settings.RunOnlyIfIdle = false;
                        }
                        break;
                    default:
                        // Any other trigger type registers a task with no trigger, which can then
                        // only be started on demand.
                        break;
                }

                var rootFolder = sched.GetFolder("\\");
                ITaskFolder workFolder = null;

                try
                {
                    // GetFolder throws when the folder is absent, and the catch creates it so
                    // registration has a target.
                    workFolder = rootFolder.GetFolder(@"\HP\HP Support Assistant");
                }
                catch
                {
                    workFolder = rootFolder.CreateFolder(@"\HP\HP Support Assistant", null);
                }

                // The well-known Administrators SID is translated to the local account name, so
                // this works on systems where the group's name is localized.
                string sid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null).Translate(typeof(System.Security.Principal.NTAccount)).Value;

                // These three kinds of task are registered for the built-in Users group instead of
                // Administrators.
                if (strExeArgs.Contains("GetPackages") || strExeArgs.Contains("SetSchedule") || strExePath.Contains("HPSSFUpdater.exe"))
                {
                    if (!isAdmin)
                        task.Principal.RunLevel = TaskRunLevel.LUA;
                    sid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null).Translate(typeof(System.Security.Principal.NTAccount)).Value;
                    workFolder.RegisterTaskDefinition(strName, task, (int)TaskCreation.CreateOrUpdate, sid, null, TaskLogonType.Group, ""); //update task
                }
                else
                {
                   // All other tasks are registered for the Administrators group, so only members
                   // of that group run them.
                   workFolder.RegisterTaskDefinition(strName, task, (int)TaskCreation.CreateOrUpdate, sid, null, TaskLogonType.Group, ""); //update task
                }
            }
            catch (Exception ex)
            {
                // Any failure, from connection to registration, is logged only in debug mode, and
                // then no task is created or updated.
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage(ex.Message);
            }
        }
    }
}
