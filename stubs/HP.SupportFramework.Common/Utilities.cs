// Stand-in for the vendor's HP.SupportFramework.Common assembly, which no registry serves: the
// loader, single-instance, power and process helpers that MitaLia calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace HP.SupportFramework.Common.Utilities
{
    public static class CommonAssemblyLoader
    {
        /// <summary>
        /// Resolves the named assembly files from the running program's folder; a file that is
        /// not there is skipped.
        /// </summary>
        public static void Initialize(List<string> assemblyFiles)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            Dictionary<string, string> paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in assemblyFiles)
            {
                string path = Path.Combine(folder, file);
                if (File.Exists(path))
                {
                    paths[Path.GetFileNameWithoutExtension(file)] = path;
                }
            }
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                string path;
                return paths.TryGetValue(new AssemblyName(args.Name).Name, out path) ? Assembly.LoadFrom(path) : null;
            };
        }
    }

    public static class SingleInstanceUtil
    {
        private static Mutex _instanceMutex;

        /// <summary>
        /// Takes a mutex named after the application for the life of the process; false when
        /// another process holds it.
        /// </summary>
        public static bool IsFirstInstance(Application application)
        {
            bool createdNew;
            _instanceMutex = new Mutex(true, "Global\\" + application.GetType().Assembly.GetName().Name, out createdNew);
            return createdNew;
        }
    }

    public static class HPSACommon
    {
        public static bool IsHPSA9OrHigher { get; set; }
    }

    public static class StayAwake
    {
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        public static void setStayAwakeMode()
        {
            SetState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED);
        }

        public static void setCanSleepMode()
        {
            SetState(ES_CONTINUOUS);
        }

        private static void SetState(uint flags)
        {
            try
            {
                SetThreadExecutionState(flags);
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }
    }

    public static class ProcessAPI
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PROCESSENTRY32
        {
            public uint dwSize;
            public uint cntUsage;
            public uint th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public uint th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        }

        private const uint TH32CS_SNAPPROCESS = 0x00000002;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Process32FirstW(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Process32NextW(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// The running processes whose parent is the given one.
        /// </summary>
        public static List<Process> GetChildren(Process parent)
        {
            List<Process> children = new List<Process>();
            foreach (KeyValuePair<int, int> pair in GetParentIds())
            {
                if (pair.Value == parent.Id)
                {
                    try
                    {
                        children.Add(Process.GetProcessById(pair.Key));
                    }
                    catch (ArgumentException)
                    {
                        // ended meanwhile
                    }
                }
            }
            return children;
        }

        /// <summary>
        /// Process id to parent id, from /proc where the system has it, else from a Toolhelp
        /// snapshot.
        /// </summary>
        private static Dictionary<int, int> GetParentIds()
        {
            Dictionary<int, int> parents = new Dictionary<int, int>();
            if (Directory.Exists("/proc/self"))
            {
                foreach (Process process in Process.GetProcesses())
                {
                    try
                    {
                        // The fourth field after the parenthesised name is the parent id.
                        string stat = File.ReadAllText("/proc/" + process.Id + "/stat");
                        string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                        parents[process.Id] = int.Parse(fields[1]);
                    }
                    catch (IOException)
                    {
                    }
                }
                return parents;
            }
            IntPtr snapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
            try
            {
                PROCESSENTRY32 entry = new PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32)) };
                for (bool more = Process32FirstW(snapshot, ref entry); more; more = Process32NextW(snapshot, ref entry))
                {
                    parents[(int)entry.th32ProcessID] = (int)entry.th32ParentProcessID;
                }
            }
            finally
            {
                CloseHandle(snapshot);
            }
            return parents;
        }
    }
}
