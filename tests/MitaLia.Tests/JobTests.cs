/*
 * Each test runs one job of the program through the same calls its view makes: reading pending
 * updates, scanning this PC and a printer, fetching download sizes, postponing, downloading,
 * checking install paths, checking installs after a restart, writing the summary on exit, and
 * looking up texts. For the PC scan, CatalogEntry builds JSON entries whose detection rule points
 * at a registry value named after the GUID under DetectionKey. A test therefore marks an entry as
 * installed at a given version by writing that value, and Dispose removes the whole tree
 * afterwards. Several tests also set static SharedCommon fields before calling into the program.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using MitaLia;
using MitaLia.Localization;
using Xunit;

namespace MitaLia.Tests
{
    /// <summary>
    /// One test a job, through the code under the job's view.
    /// </summary>
    public class JobTests : TestEnvironment
    {
        /// <summary>
        /// This key sits under the tree that Dispose deletes, so values written here by one test
        /// are gone before the next one runs.
        /// </summary>
        private const string DetectionKey = @"SOFTWARE\MitaLiaTests\Audio";

        /// <summary>
        /// The false argument keeps the delete from throwing when a test wrote no key. Creating or
        /// deleting keys under HKLM needs administrator rights.
        /// </summary>
        public override void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\MitaLiaTests", false);
            base.Dispose();
        }

        private static string CatalogEntry(string guid, int severity, string location, string version, string returnCodes = "")
        {
            // Values are spliced in without escaping, so a GUID or location must not contain
            // quotes or backslashes. The key's backslashes are doubled to stay valid JSON.
            // returnCodes goes between the brackets as-is, so callers pass already-quoted strings
            // joined by commas; the default gives an empty array.
            return "{\"GUID\":\"" + guid + "\",\"Title\":\"Update " + guid + "\",\"Code\":\"sp" + guid + "\",\"Type\":\"driver\",\"Version\":\"" + version
                + "\",\"AutoInstall\":1,\"Severity\":" + severity + ",\"Location\":\"" + location + "\",\"SilentInstall\":\"/s\",\"ReturnCodes\":[" + returnCodes
                + "],\"DetectionKey\":\"" + DetectionKey.Replace("\\", "\\\\") + "\",\"DetectionValue\":\"" + guid + "\"}";
        }

        // Start
        [Fact]
        public void StartFindsPendingUpdatesOfEveryDeviceAndKeepsTheUpdateType()
        {
            Update pcPending = NewUpdate("a");
            pcPending.IsPending = true;
            Update pcDone = NewUpdate("b");
            Update printerPending = NewUpdate("c", PrinterSerial);
            printerPending.IsPending = true;
            printerPending.ActionType = ActionTypeEnum.PrinterDriver;
            Update otherPending = NewUpdate("d", "OTHERPC");
            otherPending.IsPending = true;
            FileUtil.SaveToFile(new List<Update> { pcPending, pcDone }, true, PcSerial);
            FileUtil.SaveToFile(new List<Update> { printerPending }, true, PrinterSerial);
            FileUtil.SaveToFile(new List<Update> { otherPending }, true, "OTHERPC");

            // An empty serial is expected to return pending updates of every device file: a, c and
            // d in save order. b is left out because it is not pending.
            List<Update> pending = FileUtil.LoadPendingUpdates(String.Empty);
            // c comes back as PrinterDriver, so the update type survives the save and load, and
            // this filter drops c.
            List<Update> kept = pending.FindAll(o => o.ActionType == ActionTypeEnum.Update);

            Assert.Equal(new[] { "a", "c", "d" }, pending.ConvertAll(o => o.Guid));
            Assert.Equal(new[] { "a", "d" }, kept.ConvertAll(o => o.Guid));
        }

        // Check for updates, this PC
        [Fact]
        public void PCScanSavesTheApplicableCatalogEntries()
        {
            using (LoopbackServer server = new LoopbackServer(new Dictionary<string, byte[]>
            {
                { "/sp1.exe", new byte[10] }, { "/sp2.exe", new byte[20] }, { "/sp3.exe", new byte[30] }
            }))
            {
                // These values stand for the installed versions. g1 has none, so it is applicable.
                // g2 holds 1.0 against an offered 2.0; 1 < 2, so it is applicable. g3 holds 3.0
                // against 3.0; every part is equal, so it is current and not reported.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(DetectionKey))
                {
                    key.SetValue("g2", "1.0");
                    key.SetValue("g3", "3.0");
                }
                // The variable name matches the one the scan stub reads its catalog path from.
                // Each Location points at a file the loopback server serves, with 10, 20 and 30
                // bytes.
                SetCatalog("SUDF_CATALOG", "[" + CatalogEntry("g1", 1, server.BaseUrl + "/sp1.exe", "1.0", "\"3010:S:R\",\"0:S:N\"")
                    + "," + CatalogEntry("g2", 3, server.BaseUrl + "/sp2.exe", "2.0")
                    + "," + CatalogEntry("g3", 2, server.BaseUrl + "/sp3.exe", "3.0") + "]");

                ScanResultEventArgs result = RunToCompletion(new PCUpdateDetector());

                Assert.False(result.IsFailed);
                Assert.Equal(new[] { "g1", "g2" }, result.ScanResult.ConvertAll(o => o.Guid));
                Update first = result.ScanResult[0];
                // Severity 1 maps to Critical and severity 3 to Optional.
                Assert.Equal(ActionImportanceEnum.Critical, first.ActionImportance);
                Assert.Equal(ActionImportanceEnum.Optional, result.ScanResult[1].ActionImportance);
                // The entry "3010:S:R" ends up among the reboot codes and "0:S:N" among the
                // no-reboot codes; each code is followed by a semicolon.
                Assert.Equal("3010;", first.RebootSuccessReturnCode);
                Assert.Equal("0;", first.NoRebootSuccessReturnCode);
                Assert.Equal("sp1.exe", first.ExecutableName);
                // The size is the length of the 10-byte body served for sp1.exe, and the
                // executable name is the last segment of the Location URL.
                Assert.Equal("10", first.SPSize);
                // The scan results are saved under the serial number of the running PC, and only
                // the two applicable entries appear.
                List<Update> saved = FileUtil.LoadFromFile(new List<string> { DeviceUtil.GetCurrentPCSerialNumber() });
                Assert.Equal(new[] { "g1", "g2" }, saved.ConvertAll(o => o.Guid));
            }
        }

        // Check for updates, a printer
        [Fact]
        public void PrinterScanWithAnUnreadableListFails()
        {
            SharedCommon.SerialNumberToScan = PrinterSerial;
            // The printer scan reads its list from this other variable. Text that is not JSON must
            // end as a failure that is not a cancel, with an empty result list.
            SetCatalog("SSF_CATALOG", "not json");

            ScanResultEventArgs result = RunToCompletion(new PrinterUpdateDetector());

            Assert.True(result.IsFailed);
            Assert.False(result.IsCancelled);
            Assert.Empty(result.ScanResult);
        }

        // Main page
        [Fact]
        public void MainPageGetsTheDownloadSizes()
        {
            using (LoopbackServer server = new LoopbackServer(new Dictionary<string, byte[]> { { "/a.exe", new byte[1536] }, { "/b.exe", new byte[2048] } }))
            {
                List<Update> updates = new List<Update> { NewUpdate("a"), NewUpdate("b"), NewUpdate("c") };
                // The server serves only a.exe and b.exe, so c's URL has nothing behind it.
                updates.ForEach(o => { o.SPSize = ""; o.UrlResult = server.BaseUrl + "/" + o.Guid + ".exe"; });
                // A size of "0" is expected to count as unknown: b is fetched again and gets 2048.
                updates[1].SPSize = "0";

                // The call still returns true although c's size cannot be fetched. c keeps its
                // empty size and gets no SizeGetDate.
                Assert.True(WebUtil.SaveActionsSizeWithResultUseCDN(updates));

                Assert.Equal(new[] { "1536", "2048", "" }, updates.ConvertAll(o => o.SPSize));
                Assert.NotNull(updates[0].SizeGetDate);
                Assert.Null(updates[2].SizeGetDate);
            }
        }

        // Postpone and dismiss
        [Fact]
        public void PostponedAndDismissedUpdatesAreNotActiveUntilThePostponementEnds()
        {
            List<Update> scanned = new List<Update> { NewUpdate("a"), NewUpdate("b"), NewUpdate("c") };
            FileUtil.SaveToFile(scanned, true, PcSerial);
            // As UpdatesMain's postpone and delete buttons do.
            scanned[0].Result = scanned[0].PostponeStatus = IssueResult.Postpone1Week;
            scanned[1].Result = scanned[1].PostponeStatus = IssueResult.PostponeNever;
            scanned[2].Result = scanned[2].PostponeStatus = IssueResult.Postpone1Week;
            scanned.ForEach(o => o.StatusChangeDate = DateTime.UtcNow);
            // Eight days is past the one-week postponement, so c is expected to load as
            // NewDetected in both fields. a, dated now, keeps Postpone1Week.
            scanned[2].StatusChangeDate = DateTime.UtcNow.AddDays(-8);
            FileUtil.SaveToFile(scanned, false, PcSerial);

            List<Update> loaded = FileUtil.LoadFromFile(new List<string> { PcSerial });

            Assert.Equal(IssueResult.Postpone1Week, loaded.Find(o => o.Guid == "a").PostponeStatus);
            Assert.Equal(IssueResult.PostponeNever, loaded.Find(o => o.Guid == "b").Result);
            Update expired = loaded.Find(o => o.Guid == "c");
            Assert.Equal(IssueResult.NewDetected, expired.Result);
            Assert.Equal(IssueResult.NewDetected, expired.PostponeStatus);
        }

        // Install
        [Fact]
        public void InstallRejectsAnUnsignedDownloadAndAMissingFile()
        {
            // The body starts with "MZ" but carries no signature, so the download must end as
            // SignatureFailed and the file must be deleted.
            using (LoopbackServer server = new LoopbackServer(new Dictionary<string, byte[]> { { "/sp9.exe", Encoding.ASCII.GetBytes("MZ not signed") } }))
            {
                WebDownloader downloader = new WebDownloader();
                downloader.RemoteFileUrl = server.BaseUrl + "/sp9.exe";
                downloader.LocalfilePath = Path.Combine(Folder, "sp9.exe");

                downloader.DownloadFileSync();

                Assert.Equal(WebDownloader.DownloadStatusType.SignatureFailed, downloader.DownloadStatus);
                Assert.False(File.Exists(downloader.LocalfilePath));
            }

            Update neverDownloaded = NewUpdate("never-downloaded");
            neverDownloaded.SilentInstallString = "/s";
            // An update whose file was never downloaded is expected to fail as FailDownload rather
            // than attempt an install.
            Assert.Equal(IssueResult.FailDownload, InstallHelper.InstallSoftpaq(neverDownloaded, false).Result);
        }

        // Install, downloads that cannot start, fail or come with no length
        [Fact]
        public void DownloadsEndWhenTheyCannotRunAndKeepTheSizeTheyWereGiven()
        {
            WebDownloader noSpace = new WebDownloader();
            noSpace.RemoteFileUrl = "http://127.0.0.1:1/sp1.exe";
            noSpace.LocalfilePath = Path.Combine(Folder, "sp1.exe");
            // Half of ulong.MaxValue exceeds any disk, so the download is expected to stop with
            // NoEnoughDiskSpace. Port 1 on loopback has no server, so the status must not depend
            // on a connection.
            noSpace.DownloadSizeAdvisory = ulong.MaxValue / 2;
            // The timeout wraps the call so that a hang fails the test instead of blocking the
            // run.
            Assert.True(Task.Run(() => noSpace.DownloadFileSync()).Wait(TimeSpan.FromSeconds(30)));
            Assert.Equal(WebDownloader.DownloadStatusType.NoEnoughDiskSpace, noSpace.DownloadStatus);

            WebDownloader ftp = new WebDownloader();
            ftp.RemoteFileUrl = "ftp://127.0.0.1:1/sp2.exe";
            ftp.LocalfilePath = Path.Combine(Folder, "sp2.exe");
            // An ftp URL to a closed port is expected to end as Failed within a minute.
            Assert.True(Task.Run(() => ftp.DownloadFileSync()).Wait(TimeSpan.FromSeconds(60)));
            Assert.Equal(WebDownloader.DownloadStatusType.Failed, ftp.DownloadStatus);

            // Going by the test's name, the second argument makes the server send the file with no
            // length. The advisory size of 4096 is then expected to stand as DownloadSize.
            using (LoopbackServer server = new LoopbackServer(new Dictionary<string, byte[]> { { "/sp3.exe", new byte[4096] } }, true))
            {
                WebDownloader unknownSize = new WebDownloader();
                unknownSize.RemoteFileUrl = server.BaseUrl + "/sp3.exe";
                unknownSize.LocalfilePath = Path.Combine(Folder, "sp3.exe");
                unknownSize.DownloadSizeAdvisory = 4096;
                unknownSize.DownloadFileSync();
                Assert.Equal(4096UL, unknownSize.DownloadSize);
            }
        }

        // Restart prompt
        [Fact]
        public void RebootTaskRunsOnlyAProgramInTheProductFolders()
        {
            // The expected folder is built with a literal backslash, while the file part uses the
            // platform's separator.
            string trusted = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\HP\\HP Support Framework";
            string separator = Path.DirectorySeparatorChar.ToString();
            string workingFolder = Environment.CurrentDirectory;
            // The working directory is moved to the test folder for the checks and restored in the
            // finally block, so later tests see the original directory.
            Environment.CurrentDirectory = Folder;
            try
            {
                Assert.True(FileValidator.VerifyFilePath(trusted + separator + "MitaLia.exe"));
                // A sibling folder whose name only starts with the product folder's name must be
                // rejected, so a plain prefix match would not pass.
                Assert.False(FileValidator.VerifyFilePath(trusted + " Copy" + separator + "MitaLia.exe"));
                // The product path appears only after another folder here, so the check must
                // anchor it at the start of the full path.
                Assert.False(FileValidator.VerifyFilePath(Path.Combine(Folder, "x") + trusted + separator + "MitaLia.exe"));
                Assert.False(FileValidator.VerifyFilePath(Path.Combine(Path.GetTempPath(), "other", "MitaLia.exe")));
            }
            finally
            {
                Environment.CurrentDirectory = workingFolder;
            }
        }

        // After a restart
        [Fact]
        public void AfterARestartPendingInstallsAreChecked()
        {
            // Only "still" is in the catalog, with no registry value, so it stays applicable.
            // "gone" is missing from the catalog and is expected to count as installed.
            SetCatalog("SUDF_CATALOG", "[" + CatalogEntry("still", 1, "http://127.0.0.1:1/still.exe", "2.0") + "]");
            Update installed = NewUpdate("gone");
            Update failed = NewUpdate("still");
            foreach (Update update in new[] { installed, failed })
            {
                update.IsPending = true;
                update.Mode = "0";
            }
            FileUtil.SaveToFile(new List<Update> { installed, failed }, true, PcSerial);
            // The update file is dated a day back, ahead of the check, so the pending entries look
            // as if saved before the restart.
            File.SetLastWriteTime(SharedCommon.UPDATE_FILE_PATH, DateTime.Now.AddDays(-1));

            Assert.True(new DetectUtil().ValidateCompletedUpdates());

            Assert.Empty(FileUtil.LoadPendingUpdates(PcSerial));
            List<Update> loaded = FileUtil.LoadFromFile(new List<string> { PcSerial });
            Assert.Contains(loaded, o => o.Guid == "gone" && o.Result == IssueResult.SuccessNoReboot);
            // FindLast is used because the retried entry is expected to be the last one saved for
            // "still". It is expected back as NewDetected, with one silent failure and one loud
            // failure counted.
            Update retried = loaded.FindLast(o => o.Guid == "still");
            Assert.Equal(IssueResult.NewDetected, retried.Result);
            Assert.Equal(1, retried.SilentFailCount);
            Assert.Equal(1, retried.LoudFailCount);

            // A printer's pending install that its rescan no longer lists.
            SharedCommon.SerialNumberToScan = PrinterSerial;
            // An empty printer list means the pending driver is no longer offered, so it is
            // expected to be marked installed.
            SetCatalog("SSF_CATALOG", "[]");
            Update printerDriver = NewUpdate("driver", PrinterSerial);
            printerDriver.ActionType = ActionTypeEnum.PrinterDriver;
            printerDriver.IsPending = true;
            FileUtil.SaveToFile(new List<Update> { printerDriver }, true, PrinterSerial);
            File.SetLastWriteTime(SharedCommon.UPDATE_FILE_PATH, DateTime.Now.AddDays(-1));

            Assert.True(new DetectUtil().ValidateCompletedUpdates());

            // Single requires that the printer's entry is updated in place rather than saved a
            // second time.
            Update driver = Assert.Single(FileUtil.LoadFromFile(new List<string> { PrinterSerial }));
            Assert.Equal(IssueResult.SuccessNoReboot, driver.Result);
        }

        // Summary on exit, auto-install
        [Fact]
        public void SummaryOnExitCarriesTheUpdatesAndSettings()
        {
            // As InstallUpdates saves a successful install.
            Update update = NewUpdate("a");
            update.Result = update.PostponeStatus = IssueResult.SuccessNoReboot;
            update.CanBeDetected = false;
            update.SPExitCode = "0";
            update.InstallHistory.Add(new InstallHistory { InstallDate = DateTime.UtcNow, Result = IssueResult.SuccessNoReboot });
            // Failed once, then skipped: both report UserCancelled, as detected and as ignored.
            Update skipped = NewUpdate("b");
            skipped.Result = skipped.PostponeStatus = IssueResult.Skipped;
            skipped.CanBeDetected = false;
            skipped.InstallHistory.Add(new InstallHistory { InstallDate = DateTime.UtcNow.AddDays(-1), Result = IssueResult.FailInstall });
            skipped.InstallHistory.Add(new InstallHistory { InstallDate = DateTime.UtcNow, Result = IssueResult.Skipped });
            FileUtil.SaveToFile(new List<Update> { update, skipped }, true, PcSerial);
            SharedCommon.InstallLevel = "1";
            SharedCommon.IsInstallHappened = true;

            FileUtil.SaveUpdateResult();

            // The summary is stored encrypted, so it is decrypted before it is parsed as JSON.
            string json = DataProtectUtil.Decrypt(File.ReadAllText(SharedCommon.UPDATE_SIMPLE_FILE_PATH));
            HPSAUpdateData summary = new JavaScriptSerializer().Deserialize<HPSAUpdateData>(json);
            Assert.Equal("1", summary.InstallLevel);
            // With InstallLevel "1" and an install having happened, the summary is expected to
            // report auto-install as on.
            Assert.True(summary.AutoInstall);
            Assert.Equal(2, summary.Updates.Count);
            DeviceUpdateInterchange entry = summary.Updates.Find(o => o.SoftwareId == "spa");
            // The successful update has one history row, Detected with SuccessNoReboot and a
            // Result2 of 0. The skipped one has two rows, Detected and then Ignored.
            DeviceUpdateStatusHistoryInterchange history = Assert.Single(entry.StatusHistory);
            Assert.Equal((int)IssueResult.SuccessNoReboot, history.Result);
            Assert.Equal((int)Status.Detected, history.Status);
            Assert.Equal(0, history.Result2);
            List<DeviceUpdateStatusHistoryInterchange> skippedHistory = summary.Updates.Find(o => o.SoftwareId == "spb").StatusHistory;
            Assert.Equal(new[] { (int)Status.Detected, (int)Status.Ignored }, skippedHistory.ConvertAll(o => o.Status));
        }

        // Texts
        [Fact]
        public void TextsComeInTheUsersLanguage()
        {
            Assert.Equal("Completed", Translations.Instance.GetTranslationFromKey("UPD_Completed"));
            // A key with no translation is expected to give an empty string, not null or the key
            // itself.
            Assert.Equal("", Translations.Instance.GetTranslationFromKey("NO_SUCH_KEY"));
        }
    }
}
