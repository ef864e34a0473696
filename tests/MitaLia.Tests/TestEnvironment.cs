/*
 * Gives every test the same starting point: a registry key holding the PC serial, a per-run
 * temporary folder for the program's update files, and SharedCommon settings reset before each
 * test. The static constructor runs once and defers its cleanup to process exit, while the
 * instance constructor and Dispose bracket each test, creating the folder, then emptying it and
 * clearing the catalog variables. Helpers build updates with default fields, write catalog files,
 * run a detector until its Completed event, and serve fixed replies over local HTTP.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using MitaLia;
using Xunit;

// The tests share static state (SharedCommon, DeviceUtil's cached serial, the registry).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MitaLia.Tests
{
    /// <summary>
    /// Seeds this PC's serial number once for the run and points the program's files at a
    /// temporary folder; each test class starts from an empty store.
    /// </summary>
    public abstract class TestEnvironment : IDisposable
    {
        internal const string PcSerial = "TESTPC0001";
        internal const string PrinterSerial = "TESTPRN001";
        /// <summary>
        /// A new GUID per run keeps separate runs from sharing or inheriting files.
        /// </summary>
        internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "MitaLia.Tests." + Guid.NewGuid().ToString("N"));

        static TestEnvironment()
        {
            // The serial is written once, before any test, under the device key path SharedCommon
            // names.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SharedCommon.DeviceKeyPath))
            {
                key.SetValue("SerialNumber", PcSerial);
            }
            // Cleanup waits for process exit because every test class shares the key and the
            // folder.
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                Registry.LocalMachine.DeleteSubKeyTree(SharedCommon.DeviceKeyPath, false);
                Directory.Delete(Folder, true);
            };
            // All three file paths point into the temporary folder, so no test touches the
            // program's usual store.
            SharedCommon.DEVICE_FOLDER_PATH = Folder + Path.DirectorySeparatorChar;
            SharedCommon.UPDATE_FILE_PATH = Path.Combine(Folder, "Updates.json");
            SharedCommon.UPDATE_SIMPLE_FILE_PATH = Path.Combine(Folder, "UpdatesLight.json");
        }

        protected TestEnvironment()
        {
            // xUnit creates a new instance for each test, so this reset runs before every test;
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(Folder);
            SharedCommon.Locale = "en-US";
            SharedCommon.SerialNumberToScan = PcSerial;
            SharedCommon.ScanMode = ScanType.Manual;
            SharedCommon.InstallLevel = "1";
            SharedCommon.AutoInstall = null;
            SharedCommon.IsInstallHappened = false;
        }

        /// <summary>
        /// Only files are deleted; the folder stays for the next test and goes at process exit.
        /// Clearing both catalog variables keeps a catalog set with SetCatalog from reaching the
        /// next test.
        /// </summary>
        public virtual void Dispose()
        {
            foreach (string file in Directory.GetFiles(Folder))
            {
                File.Delete(file);
            }
            Environment.SetEnvironmentVariable("SUDF_CATALOG", null);
            Environment.SetEnvironmentVariable("SSF_CATALOG", null);
        }

        internal static Update NewUpdate(string guid, string serialNumber = PcSerial)
        {
            // The defaults make the update detectable and applicable, with size "1024" and both
            // dates set to now in UTC; tests override only the fields they check.
            return new Update
            {
                Guid = guid,
                SerialNumber = serialNumber,
                SPName = "sp" + guid,
                Symptom = "Update " + guid,
                SPSize = "1024",
                CanBeDetected = true,
                IsApplicable = true,
                DetectedDate = DateTime.UtcNow,
                StatusChangeDate = DateTime.UtcNow
            };
        }

        internal static ScanResultEventArgs RunToCompletion(Detector detector)
        {
            ScanResultEventArgs result = null;
            // The handler is attached before RunAll, so a completion raised during that call is
            // not missed; the wait lasts at most 60 seconds, and a timeout fails the assert
            // instead of blocking the run.
            using (ManualResetEvent completed = new ManualResetEvent(false))
            {
                detector.Completed += (sender, e) => { result = e; completed.Set(); };
                detector.RunAll();
                Assert.True(completed.WaitOne(TimeSpan.FromSeconds(60)));
            }
            // result is set by the handler and read only after the wait has seen Set.
            return result;
        }

        /// <summary>
        /// Writes a catalog file and names it in the environment variable the stand-in reads.
        /// </summary>
        internal static void SetCatalog(string variable, string json)
        {
            // The file is named after its variable and sits in the shared folder, so Dispose
            // deletes it with the other files.
            string path = Path.Combine(Folder, variable + ".json");
            File.WriteAllText(path, json);
            Environment.SetEnvironmentVariable(variable, path);
        }
    }

    /// <summary>
    /// An HTTP server on 127.0.0.1 serving the given paths, chunked (with no length) if asked;
    /// any other path is 404.
    /// </summary>
    internal sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, byte[]> _files;
        private readonly bool _chunked;

        public LoopbackServer(Dictionary<string, byte[]> files, bool chunked = false)
        {
            _files = files;
            _chunked = chunked;
            // Binding to port 0 lets the system pick a free port, which is read and then released
            // for HttpListener to take.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string BaseUrl { get; private set; }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext blocks until a request arrives and throws once Dispose closes the
                    // listener, which ends this thread.
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                byte[] body;
                // Lookup uses AbsolutePath, so a query string does not change which body is
                // served.
                if (_files.TryGetValue(context.Request.Url.AbsolutePath, out body))
                {
                    // A chunked reply sends no Content-Length; otherwise the length is the body's
                    // byte count.
                    if (_chunked)
                    {
                        context.Response.SendChunked = true;
                    }
                    else
                    {
                        context.Response.ContentLength64 = body.Length;
                    }
                    // A HEAD request gets the headers, including any length, but no body.
                    if (context.Request.HttpMethod != "HEAD")
                    {
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                // Closing sends the reply, including a 404, which carries no body.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
