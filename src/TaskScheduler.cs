/*
 * Declares the COM types of the Windows Task Scheduler 2.0 so that tasks can be read, created and
 * changed. The path runs from a new TaskSchedulerClass, through Connect, to a folder from
 * GetFolder. From the folder comes either GetTask for a saved task, or NewTask for an empty
 * ITaskDefinition. That definition's triggers, settings, principal and actions are filled in and
 * saved with RegisterTaskDefinition. A trigger comes back as ITrigger and must be cast to its
 * specific interface, such as IWeeklyTrigger, to reach its own members. The enums carry a subset
 * of the native constants with their native numbers.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace MitaLia
{
    /// <summary>
    /// The Task Scheduler 2.0 service, used through ITaskService; creating it fails where the
    /// Task Scheduler does not exist.
    /// </summary>
    [ComImport]
    [Guid("0F87369F-A4E5-4CFC-BD3E-73E6154572DD")]
    [ClassInterface(ClassInterfaceType.None)]
    internal class TaskSchedulerClass : ITaskService
    {
        /// <summary>
        /// Each extern member marked as a runtime internal call is forwarded by the runtime to the
        /// matching ITaskService slot of the COM object. The class has no managed code of its own.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern ITaskFolder GetFolder([In][MarshalAs(UnmanagedType.BStr)] string Path);

        /// <summary>
        /// flags 1 includes hidden tasks. The result, kept as object, is the collection of running
        /// tasks.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern object GetRunningTasks([In] int flags);

        /// <summary>
        /// flags is reserved and must be 0. The returned definition is empty and exists only in
        /// memory until a folder registers it.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern ITaskDefinition NewTask([In] uint flags);

        /// <summary>
        /// Must succeed before the other members are used. Omitted or null arguments connect to the
        /// local computer as the current user, and a failure throws a COMException.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void Connect([In][Optional][MarshalAs(UnmanagedType.Struct)] object serverName, [In][Optional][MarshalAs(UnmanagedType.Struct)] object user, [In][Optional][MarshalAs(UnmanagedType.Struct)] object domain, [In][Optional][MarshalAs(UnmanagedType.Struct)] object password);

        /// <summary>
        /// True once Connect has succeeded on this object.
        /// </summary>
        public virtual extern bool Connected
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            get;
        }
    }

    /// <summary>
    /// Task Scheduler interfaces: members follow the native vtable order, up to the last one used,
    /// so keep declaration order unchanged. Derived interfaces repeat their base's members.
    /// </summary>

    [ComImport]
    [Guid("2FABA4C7-4DA9-4013-9697-20CC3FD40F85")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [SuppressUnmanagedCodeSecurity]
    internal interface ITaskService
    {
        /// <summary>
        /// A path starts at the root folder, written as a single backslash. A folder that does not
        /// exist throws a COMException rather than returning null.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        ITaskFolder GetFolder([In][MarshalAs(UnmanagedType.BStr)] string Path);

        [return: MarshalAs(UnmanagedType.Interface)]
        object GetRunningTasks([In] int flags);

        [return: MarshalAs(UnmanagedType.Interface)]
        ITaskDefinition NewTask([In] uint flags);

        /// <summary>
        /// Every parameter is a VARIANT, so strings are passed boxed as object.
        /// </summary>
        void Connect([In][Optional][MarshalAs(UnmanagedType.Struct)] object serverName, [In][Optional][MarshalAs(UnmanagedType.Struct)] object user, [In][Optional][MarshalAs(UnmanagedType.Struct)] object domain, [In][Optional][MarshalAs(UnmanagedType.Struct)] object password);

        bool Connected
        {
            get;
        }
    }

    /// <summary>
    /// A folder in the task tree. The root comes from ITaskService.GetFolder with a single
    /// backslash; nested folders come from GetFolder or CreateFolder on a parent.
    /// </summary>
    [ComImport]
    [Guid("8CFAC062-A080-4C15-9A88-AA7C2AF80DFC")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [SuppressUnmanagedCodeSecurity]
    internal interface ITaskFolder
    {
        string Name
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Path is the full path from the root and Name is its last part. For a folder B inside
        /// folder A, Name is "B" and Path is "\A\B".
        /// </summary>
        string Path
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [return: MarshalAs(UnmanagedType.Interface)]
        ITaskFolder GetFolder([In][MarshalAs(UnmanagedType.BStr)] string Path);

        [return: MarshalAs(UnmanagedType.Interface)]
        object GetFolders([In] int flags);

        /// <summary>
        /// Throws when a folder of that name already exists. An omitted sddl gives the new folder
        /// the default access.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        ITaskFolder CreateFolder([In][MarshalAs(UnmanagedType.BStr)] string subFolderName, [In][Optional][MarshalAs(UnmanagedType.Struct)] object sddl);

        /// <summary>
        /// flags is reserved and must be 0, and the folder must hold no tasks or subfolders.
        /// </summary>
        void DeleteFolder([In][MarshalAs(UnmanagedType.BStr)] string subFolderName, [In] int flags);

        /// <summary>
        /// Path is relative to this folder or a full path from the root. A missing task throws a
        /// COMException, so testing whether a task exists means catching that error.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        IRegisteredTask GetTask([In][MarshalAs(UnmanagedType.BStr)] string Path);

        /// <summary>
        /// flags 1 includes hidden tasks. The collection, kept as object, holds only this folder's
        /// tasks, not those of its subfolders.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetTasks([In] int flags);

        /// <summary>
        /// Name is the task's name in this folder and flags is reserved as 0. A missing task
        /// throws.
        /// </summary>
        void DeleteTask([In][MarshalAs(UnmanagedType.BStr)] string Name, [In] int flags);

        /// <summary>
        /// XmlText is a whole task document in the Task Scheduler schema. flags takes TaskCreation
        /// values, so 6 creates the task or replaces one at the same path.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        IRegisteredTask RegisterTask([In][MarshalAs(UnmanagedType.BStr)] string Path, [In][MarshalAs(UnmanagedType.BStr)] string XmlText, [In] int flags, [In][Optional][MarshalAs(UnmanagedType.Struct)] object UserId, [In][Optional][MarshalAs(UnmanagedType.Struct)] object password, [In] TaskLogonType LogonType, [In][Optional][MarshalAs(UnmanagedType.Struct)] object sddl);

        /// <summary>
        /// Saves a definition built with NewTask under Path. With TaskLogonType.Group, UserId can
        /// name the group whose members run the task, and password stays empty. Errors in the
        /// definition surface at this call, not while it is being filled.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        IRegisteredTask RegisterTaskDefinition([In][MarshalAs(UnmanagedType.BStr)] string Path, [In][MarshalAs(UnmanagedType.Interface)] ITaskDefinition pDefinition, [In] int flags, [In][Optional][MarshalAs(UnmanagedType.Struct)] object UserId, [In][Optional][MarshalAs(UnmanagedType.Struct)] object password, [In] TaskLogonType LogonType, [In][Optional][MarshalAs(UnmanagedType.Struct)] object sddl);
    }

    /// <summary>
    /// A task as the service has saved it. Its Definition is a copy, so changes to that copy take
    /// effect only after the task is registered again.
    /// </summary>
    [ComImport]
    [Guid("9C86F320-DEE3-4DD1-B972-A303F26B061E")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [SuppressUnmanagedCodeSecurity]
    internal interface IRegisteredTask
    {
        string Name
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        string Path
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// A State read here can hold native values outside TaskState, such as the disabled or
        /// unknown states. Such values compare unequal to every declared member.
        /// </summary>
        TaskState State
        {
            get;
        }

        /// <summary>
        /// Setting Enabled takes effect in the service at once, without registering the task again.
        /// </summary>
        bool Enabled
        {
            get;
            [param: In]
            set;
        }

        /// <summary>
        /// parameters may be omitted. The task starts even when no trigger fires, as long as
        /// AllowDemandStart is true in its settings.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        object Run([In][Optional][MarshalAs(UnmanagedType.Struct)] object parameters);

        /// <summary>
        /// The result, kept as object, is the running instance. flags 0 starts the task under its
        /// registered principal.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        object RunEx([In][Optional][MarshalAs(UnmanagedType.Struct)] object parameters, [In] int flags, [In] int sessionID, [In][MarshalAs(UnmanagedType.BStr)] string user);

        [return: MarshalAs(UnmanagedType.Interface)]
        object GetInstances([In] int flags);

        System.DateTime LastRunTime
        {
            get;
        }

        /// <summary>
        /// The exit code or HRESULT of the last run; 0 means it succeeded.
        /// </summary>
        int LastTaskResult
        {
            get;
        }

        int NumberOfMissedRuns
        {
            get;
        }

        System.DateTime NextRunTime
        {
            get;
        }

        ITaskDefinition Definition
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// The whole task as XML in the schema that RegisterTask accepts. Passing this text to
        /// another folder's RegisterTask copies the task there.
        /// </summary>
        string Xml
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// securityInformation takes the native SECURITY_INFORMATION bits, and the result is SDDL
        /// text.
        /// </summary>
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetSecurityDescriptor([In] int securityInformation);

        void SetSecurityDescriptor([In][MarshalAs(UnmanagedType.BStr)] string sddl, [In] int flags);

        /// <summary>
        /// flags is reserved and must be 0. The call stops every running instance of the task.
        /// </summary>
        void Stop([In] int flags);
    }

    /// <summary>
    /// Each property returns a live sub-object of this definition. Setting members on, for example,
    /// Settings changes the definition without assigning the property back.
    /// </summary>
    [ComImport]
    [Guid("F5BC8FC5-536D-4F77-B852-FBC1356FDEB6")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [SuppressUnmanagedCodeSecurity]
    internal interface ITaskDefinition
    {
        IRegistrationInfo RegistrationInfo
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.Interface)]
            set;
        }

        ITriggerCollection Triggers
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.Interface)]
            set;
        }

        ITaskSettings Settings
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.Interface)]
            set;
        }

        /// <summary>
        /// Free text stored with the task; the service does not act on it.
        /// </summary>
        string Data
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        IPrincipal Principal
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.Interface)]
            set;
        }

        IActionCollection Actions
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.Interface)]
            set;
        }
    }

    /// <summary>
    /// Descriptive values that the service shows with the task; none of them changes when or how it
    /// runs.
    /// </summary>
    [ComImport]
    [Guid("416D8B73-CB41-4EA1-805C-9BE9A5AC4A74")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [SuppressUnmanagedCodeSecurity]
    internal interface IRegistrationInfo
    {
        string Description
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        string Author
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        string Version
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Date is text in ISO 8601 date-time form, not a DateTime.
        /// </summary>
        string Date
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }

    /// <summary>
    /// These settings apply to the whole task, whichever trigger starts it. Several of them are ISO
    /// 8601 duration text, such as "PT1H" for one hour.
    /// </summary>
    [ComImport]
    [Guid("8FD4711D-2D02-4C8C-87E3-EFF699DE127E")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [SuppressUnmanagedCodeSecurity]
    internal interface ITaskSettings
    {
        bool AllowDemandStart
        {
            get;
            [param: In]
            set;
        }

        /// <summary>
        /// RestartInterval and RestartCount work together. After a failed start, the service
        /// retries up to RestartCount times, RestartInterval apart: "PT5M" with 3 gives three more
        /// tries, five minutes apart.
        /// </summary>
        string RestartInterval
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        int RestartCount
        {
            get;
            [param: In]
            set;
        }

        /// <summary>
        /// The native instances policy as a number. With 0 a new start runs in parallel, 1 queues
        /// it, 2 ignores it and 3 stops the running instance first.
        /// </summary>
        int MultipleInstances
        {
            get;
            [param: In]
            set;
        }

        /// <summary>
        /// These two checks act only while the computer runs on battery power.
        /// </summary>
        bool StopIfGoingOnBatteries
        {
            get;
            [param: In]
            set;
        }

        bool DisallowStartIfOnBatteries
        {
            get;
            [param: In]
            set;
        }

        bool AllowHardTerminate
        {
            get;
            [param: In]
            set;
        }

        /// <summary>
        /// Lets a start that was missed, for example while the computer was off, run as soon as
        /// possible afterwards.
        /// </summary>
        bool StartWhenAvailable
        {
            get;
            [param: In]
            set;
        }

        /// <summary>
        /// Gets or sets only the settings part of the task as XML.
        /// </summary>
        string XmlText
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        bool RunOnlyIfNetworkAvailable
        {
            get;
            [param: In]
            set;
        }

        /// <summary>
        /// A duration such as "PT72H"; "PT0S" lets the task run with no limit.
        /// </summary>
        string ExecutionTimeLimit
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        bool Enabled
        {
            get;
            [param: In]
            set;
        }

        /// <summary>
        /// Deletes the task this long after it has no more future runs. For that to happen, its
        /// triggers need an EndBoundary.
        /// </summary>
        string DeleteExpiredTaskAfter
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Ranges from 0, the highest, to 10, the lowest. A new definition starts at 7.
        /// </summary>
        int Priority
        {
            get;
            [param: In]
            set;
        }

        TaskCompatibility Compatibility
        {
            get;
            [param: In]
            set;
        }

        /// <summary>
        /// A hidden task is left out of GetTasks and GetRunningTasks unless flags 1 is passed.
        /// </summary>
        bool Hidden
        {
            get;
            [param: In]
            set;
        }

        /// <summary>
        /// Has effect only when RunOnlyIfIdle is true or the task has an idle trigger.
        /// </summary>
        IIdleSettings IdleSettings
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.Interface)]
            set;
        }

        bool RunOnlyIfIdle
        {
            get;
            [param: In]
            set;
        }

        /// <summary>
        /// Lets the service wake the computer from sleep to start the task.
        /// </summary>
        bool WakeToRun
        {
            get;
            [param: In]
            set;
        }
    }

    /// <summary>
    /// IdleDuration is how long the computer must stay idle before the task starts. WaitTimeout is
    /// how long the service waits for that idle time before it gives up on the start. Both are ISO
    /// 8601 duration text.
    /// </summary>
    [ComImport]
    [Guid("84594461-0053-4342-A8FD-088FABF11F32")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [SuppressUnmanagedCodeSecurity]
    internal interface IIdleSettings
    {
        string IdleDuration
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        string WaitTimeout
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// StopOnIdleEnd ends the task when the computer stops being idle. RestartOnIdle starts it
        /// again once idle returns, and it only applies together with StopOnIdleEnd.
        /// </summary>
        bool StopOnIdleEnd
        {
            get;
            [param: In]
            set;
        }

        bool RestartOnIdle
        {
            get;
            [param: In]
            set;
        }
    }

    /// <summary>
    /// Who runs the task and with what rights. UserId and GroupId exclude each other: with
    /// TaskLogonType.Group, GroupId names the group and UserId stays empty.
    /// </summary>
    [ComImport]
    [Guid("D98D51E5-C9B4-496A-A9C1-18980261CF0F")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [SuppressUnmanagedCodeSecurity]
    internal interface IPrincipal
    {
        string Id
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        string DisplayName
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        string UserId
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        TaskLogonType LogonType
        {
            get;
            [param: In]
            set;
        }

        string GroupId
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Highest runs with the full rights of the account. LUA runs with the limited token that
        /// an account gets under User Account Control (UAC).
        /// </summary>
        TaskRunLevel RunLevel
        {
            get;
            [param: In]
            set;
        }
    }

    [ComImport]
    [Guid("85DF5081-1B24-4F32-878A-D9D14DF4CB77")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [SuppressUnmanagedCodeSecurity]
    internal interface ITriggerCollection : IEnumerable
    {
        /// <summary>
        /// Counts the triggers now in the collection; Create raises it by one at once.
        /// </summary>
        int Count
        {
            get;
        }

        /// <summary>
        /// The index is one-based, as in the native collection.
        /// </summary>
        ITrigger this[int index]
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// new hides IEnumerable.GetEnumerator, so this declaration takes the native enumerator
        /// slot and foreach works on the COM collection.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        new IEnumerator GetEnumerator();

        /// <summary>
        /// The new trigger is already in the collection. It comes back as ITrigger; cast it to
        /// ITimeTrigger, IWeeklyTrigger, IDailyTrigger or ILogonTrigger to match the Type passed.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        ITrigger Create([In] TaskTriggerType Type);
    }

    /// <summary>
    /// Only the members common to all triggers. A type's own members, such as DaysOfWeek, are
    /// reached by casting to its specific interface.
    /// </summary>
    [ComImport]
    [Guid("09941815-EA89-4B5B-89E0-2A773801FAC3")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [SuppressUnmanagedCodeSecurity]
    internal interface ITrigger
    {
        TaskTriggerType Type
        {
            get;
        }

        string Id
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        object Repetition
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.Interface)]
            set;
        }

        string ExecutionTimeLimit
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// ISO 8601 date-time text. The trigger is active only from that moment on, and for
        /// time-of-day triggers its time part sets the hour of each start.
        /// </summary>
        string StartBoundary
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }

    /// <summary>
    /// Fires once, at StartBoundary.
    /// </summary>
    [ComImport]
    [Guid("B45747E0-EBA7-4276-9F29-85C5BB300006")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [SuppressUnmanagedCodeSecurity]
    internal interface ITimeTrigger
    {
        TaskTriggerType Type
        {
            get;
        }

        string Id
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        object Repetition
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.Interface)]
            set;
        }

        string ExecutionTimeLimit
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        string StartBoundary
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// In the same text form as StartBoundary, this is when the trigger stops being active.
        /// DeleteExpiredTaskAfter counts from this moment.
        /// </summary>
        string EndBoundary
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }

    /// <summary>
    /// Fires on the days set in DaysOfWeek, every WeeksInterval weeks, at the time of day given by
    /// StartBoundary.
    /// </summary>
    [ComImport]
    [Guid("5038FC98-82FF-436D-8728-A512A57C9DC1")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [SuppressUnmanagedCodeSecurity]
    internal interface IWeeklyTrigger
    {
        TaskTriggerType Type
        {
            get;
        }

        string Id
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        object Repetition
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.Interface)]
            set;
        }

        string ExecutionTimeLimit
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        string StartBoundary
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        string EndBoundary
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        bool Enabled
        {
            get;
            [param: In]
            set;
        }

        /// <summary>
        /// A mask of TaskDayOfWeek bits cast to short. Monday and Friday give 0x2 | 0x20 = 0x22.
        /// </summary>
        short DaysOfWeek
        {
            get;
            [param: In]
            set;
        }

        /// <summary>
        /// 1 means every week and 2 every other week.
        /// </summary>
        short WeeksInterval
        {
            get;
            [param: In]
            set;
        }

        /// <summary>
        /// Adds a random wait of up to this duration to each start, so "PT1H" delays each run by at
        /// most an hour.
        /// </summary>
        string RandomDelay
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }

    /// <summary>
    /// Fires every DaysInterval days at the time of day of StartBoundary.
    /// </summary>
    [ComImport]
    [Guid("126C5CD8-B288-41D5-8DBF-E491446ADC5C")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [SuppressUnmanagedCodeSecurity]
    internal interface IDailyTrigger
    {
        TaskTriggerType Type
        {
            get;
        }

        string Id
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        object Repetition
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.Interface)]
            set;
        }

        string ExecutionTimeLimit
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        string StartBoundary
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        string EndBoundary
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        bool Enabled
        {
            get;
            [param: In]
            set;
        }

        /// <summary>
        /// 1 means every day and 2 every other day.
        /// </summary>
        short DaysInterval
        {
            get;
            [param: In]
            set;
        }

        string RandomDelay
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }

    /// <summary>
    /// Fires when a user logs on.
    /// </summary>
    [ComImport]
    [Guid("72DADE38-FAE4-4B3E-BAF4-5D009AF02B1C")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [SuppressUnmanagedCodeSecurity]
    internal interface ILogonTrigger
    {
        TaskTriggerType Type
        {
            get;
        }

        string Id
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        object Repetition
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.Interface)]
            set;
        }

        string ExecutionTimeLimit
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        string StartBoundary
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        string EndBoundary
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        bool Enabled
        {
            get;
            [param: In]
            set;
        }

        /// <summary>
        /// A duration such as "PT30S": the task starts that long after the logon.
        /// </summary>
        string Delay
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }

    /// <summary>
    /// Runs a program. Path is the program file, Arguments is its command line and WorkingDirectory
    /// is the folder it starts in. Id and Type come first, as in every action.
    /// </summary>
    [ComImport]
    [Guid("4C3D624D-FD6B-49A3-B9B7-09CB3CD3F047")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [SuppressUnmanagedCodeSecurity]
    internal interface IExecAction
    {
        string Id
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        TaskActionType Type
        {
            get;
        }

        /// <summary>
        /// Environment variables such as %ProgramFiles% in Path are expanded when the task runs.
        /// </summary>
        string Path
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        string Arguments
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        string WorkingDirectory
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }

    /// <summary>
    /// TASK_ACTION_TYPE values.
    /// </summary>
    internal enum TaskActionType
    {
        /// <summary>
        /// Exec actions report 0 in IExecAction.Type.
        /// </summary>
        Execute = 0
    }

    /// <summary>
    /// TASK_TRIGGER_TYPE2 values.
    /// </summary>
    internal enum TaskTriggerType
    {
        /// <summary>
        /// Native numbers, with the values between 3 and 9 left undeclared. A TaskTriggerType read
        /// from ITrigger.Type can therefore hold a number that no member names.
        /// </summary>
        Time = 1,
        Daily = 2,
        Weekly = 3,
        Logon = 9
    }

    /// <summary>
    /// TASK_STATE values.
    /// </summary>
    internal enum TaskState
    {
        /// <summary>
        /// Ready waits for a trigger, Queued waits for its turn to start, and Running is active
        /// now.
        /// </summary>
        Queued = 2,
        Ready = 3,
        Running = 4
    }

    /// <summary>
    /// TASK_CREATION values.
    /// </summary>
    internal enum TaskCreation
    {
        /// <summary>
        /// 6 combines the native create flag 2 with the update flag 4. Registering with it creates
        /// the task or overwrites the one at the same path.
        /// </summary>
        CreateOrUpdate = 6
    }

    /// <summary>
    /// TASK_LOGON_TYPE values.
    /// </summary>
    internal enum TaskLogonType
    {
        /// <summary>
        /// The task runs for any logged-on member of the group, in that user's session.
        /// </summary>
        Group = 4
    }

    /// <summary>
    /// TASK_RUNLEVEL_TYPE values.
    /// </summary>
    internal enum TaskRunLevel
    {
        LUA = 0,
        Highest = 1
    }

    /// <summary>
    /// TASK_COMPATIBILITY values.
    /// </summary>
    internal enum TaskCompatibility
    {
        /// <summary>
        /// V2 marks a definition that uses Task Scheduler 2.0 features, which the older 1.0
        /// interface cannot read.
        /// </summary>
        V2 = 2
    }

    /// <summary>
    /// Bits of IWeeklyTrigger.DaysOfWeek.
    /// </summary>
    internal enum TaskDayOfWeek
    {
        /// <summary>
        /// Single bits, so days combine with | into IWeeklyTrigger.DaysOfWeek. All seven together
        /// make 0x7F.
        /// </summary>
        Sunday = 0x1,
        Monday = 0x2,
        Tuesday = 0x4,
        Wednesday = 0x8,
        Thursday = 0x10,
        Friday = 0x20,
        Saturday = 0x40
    }
}
