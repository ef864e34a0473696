/*
 * Checks the rules the program's jobs rely on, one fact per test: how saved updates survive a
 * rescan, how an update's result and postponement become a row's completion state and
 * preselection, how rows sort, how sizes and locales are formatted, how a checksum is read from a
 * served reply, how certificate errors are judged, and that a PC scan without a catalog fails.
 * Every test inherits TestEnvironment, so it runs against a temporary store, with the PC serial,
 * locale and install level reset beforehand. Several tests set static SharedCommon values, so they
 * must not run side by side.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using MitaLia;
using Xunit;

namespace MitaLia.Tests
{
    /// <summary>
    /// The rules the jobs rest on.
    /// </summary>
    public class RuleTests : TestEnvironment
    {
        /// <summary>
        /// A self-signed certificate, without its key, whose subject names the vendor.
        /// </summary>
        private const string VendorCertificate =
            "MIICVjCCAb+gAwIBAgIUBM4phR7CYNSj+PRILa/f1sJqWQEwDQYJKoZIhvcNAQELBQAwPDEWMBQGA1UECgwNZXhhbXBsZXZlbmRv"
            + "cjEiMCAGA1UEAwwZd3d3LmV4YW1wbGV2ZW5kb3IuZXhhbXBsZTAgFw0yNjEyMTMxMzQ3MThaGA8yMTI2MTExOTEzNDcxOFowPDEW"
            + "MBQGA1UECgwNZXhhbXBsZXZlbmRvcjEiMCAGA1UEAwwZd3d3LmV4YW1wbGV2ZW5kb3IuZXhhbXBsZTCBnzANBgkqhkiG9w0BAQEF"
            + "AAOBjQAwgYkCgYEApXdCiLBVYZCp3YOYwKBc7vp3FXxu8cd98z9SsHXk3fbew63DkYWUPwUwesRHp7bIyeKXGuqdZNnH1xgcLk4s"
            + "HnNmh6vTkoJQ4bpIvbD5yOR5gXg9U0eKmFuKMITkfohDlQJEMPmjZSTh8PGOugK1Mg2wes18CmfQdYWyWkyHe0ECAwEAAaNTMFEw"
            + "HQYDVR0OBBYEFF8SDzVDL7Be6iyspp8VcXK9i18IMB8GA1UdIwQYMBaAFF8SDzVDL7Be6iyspp8VcXK9i18IMA8GA1UdEwEB/wQF"
            + "MAMBAf8wDQYJKoZIhvcNAQELBQADgYEAGJH/XaCsiAN5goaCy163PJgxOynSQc+V5bBMaT5H53yEYyh7bhOIpcET7QTAHMbshk5k"
            + "67/DKSE3VX6gvPHC/MbtNdzcsd6AI7tYi/dPgiyoD/j5E3erJb0Y5HWpsjr8Au1XV4lILzxlt17GT2yTLQLZm0KMgT2239s7t5pd"
            + "nB4=";

        [Fact]
        public void RescanKeepsPostponementsAndCountersAndMarksMissingUpdatesUndetectable()
        {
            // The three updates are first stored with the true flag, the same flag the later
            // rescan uses; the false save in between records a postponement on one and a fail
            // counter and result on another.
            Update postponed = NewUpdate("postponed");
            Update failed = NewUpdate("failed");
            Update gone = NewUpdate("gone");
            FileUtil.SaveToFile(new List<Update> { postponed, failed, gone }, true, PcSerial);
            postponed.Result = postponed.PostponeStatus = IssueResult.Postpone1Month;
            failed.SilentFailCount = 2;
            failed.Result = IssueResult.FailInstall;
            FileUtil.SaveToFile(new List<Update> { postponed, failed }, false, PcSerial);

            // The rescan passes fresh objects with default status and counter, plus a new
            // SPVersion for "failed"; the asserts require that the stored postponement and fail
            // count outlast these defaults while the rescanned SPVersion is taken.
            Update rescanned = NewUpdate("failed");
            rescanned.SPVersion = "2.0";
            FileUtil.SaveToFile(new List<Update> { NewUpdate("postponed"), rescanned }, true, PcSerial);

            // "gone" was left out of the rescan, and the load must not return it.
            List<Update> loaded = FileUtil.LoadFromFile(new List<string> { PcSerial });
            Assert.Equal(IssueResult.Postpone1Month, loaded.Single(o => o.Guid == "postponed").PostponeStatus);
            Update kept = loaded.Single(o => o.Guid == "failed");
            Assert.Equal(2, kept.SilentFailCount);
            Assert.Equal("2.0", kept.SPVersion);
            Assert.DoesNotContain(loaded, o => o.Guid == "gone");
        }

        [Fact]
        public void RowCompletionFollowsResultThenPostponement()
        {
            // Builds a row view model from one update with the given result and postponement, so
            // each assert below varies only these two.
            Func<IssueResult, IssueResult, UpdateItemVM> row = (result, postpone) =>
            {
                Update update = NewUpdate("a");
                update.Result = result;
                update.PostponeStatus = postpone;
                return new UpdateItemVM(update);
            };

            Assert.Equal(ActionCompletion.Cancelled, row(IssueResult.Cancel, IssueResult.None).ActionItemCompletion);
            Assert.Equal(ActionCompletion.Completed, row(IssueResult.SuccessReboot, IssueResult.None).ActionItemCompletion);
            Assert.Equal(ActionCompletion.Failed, row(IssueResult.FailSignatureCode, IssueResult.None).ActionItemCompletion);
            UpdateItemVM skipped = row(IssueResult.Skipped, IssueResult.None);
            Assert.Equal(ActionCompletion.Skipped, skipped.ActionItemCompletion);
            Assert.False(skipped.IsApplicable);
            // A failed install postponed for a day shows as Postponed, so the postponement
            // outranks the result.
            Assert.Equal(ActionCompletion.Postponed, row(IssueResult.FailInstall, IssueResult.Postpone1Day).ActionItemCompletion);
            // PostponeNever in both fields maps to Deleted.
            Assert.Equal(ActionCompletion.Deleted, row(IssueResult.PostponeNever, IssueResult.PostponeNever).ActionItemCompletion);
            // A newly detected update has no completion yet and stays selectable.
            UpdateItemVM fresh = row(IssueResult.NewDetected, IssueResult.NewDetected);
            Assert.Null(fresh.ActionItemCompletion);
            Assert.True(fresh.EnableSelect);
        }

        [Fact]
        public void InstallLevelPreselectsByImportance()
        {
            // The global level is set before the row is built, so the row sees it when
            // constructed; the base constructor resets it to "1" for the next test.
            Func<string, ActionImportanceEnum, IssueResult, bool> selected = (level, importance, result) =>
            {
                SharedCommon.InstallLevel = level;
                Update update = NewUpdate("a");
                update.ActionImportance = importance;
                update.Result = result;
                return new UpdateItemVM(update).IsSelected;
            };

            // Level "2" preselects Critical but not Recommended, level "3" adds Recommended but
            // not Optional, and level "1" preselects nothing, not even Critical.
            Assert.True(selected("2", ActionImportanceEnum.Critical, IssueResult.None));
            Assert.False(selected("2", ActionImportanceEnum.Recommended, IssueResult.None));
            Assert.True(selected("3", ActionImportanceEnum.Recommended, IssueResult.None));
            Assert.False(selected("3", ActionImportanceEnum.Optional, IssueResult.None));
            Assert.False(selected("1", ActionImportanceEnum.Critical, IssueResult.None));
            // An update whose last result was a failed install is not preselected, even when
            // Critical at level "3".
            Assert.False(selected("3", ActionImportanceEnum.Critical, IssueResult.FailInstall));
        }

        [Fact]
        public void RowsSortByImportanceThenTitleAndByNewestDate()
        {
            // Title, importance and status date come from the arguments; dates count back from one
            // fixed day, so the order is the same on every run.
            Func<string, ActionImportanceEnum, int, UpdateItemVM> row = (title, importance, daysAgo) =>
            {
                Update update = NewUpdate(title);
                update.Symptom = title;
                update.ActionImportance = importance;
                update.StatusChangeDate = new DateTime(2026, 1, 10).AddDays(-daysAgo);
                return new UpdateItemVM(update);
            };
            var rows = new ObservableCollection<UpdateItemVM>
            {
                row("b", ActionImportanceEnum.Optional, 0), row("z", ActionImportanceEnum.Critical, 2),
                row("a", ActionImportanceEnum.Recommended, 1), row("a", ActionImportanceEnum.Critical, 2)
            };

            // By importance the two Critical rows come first, "a" before "z" by title, then the
            // Recommended "a", then the Optional "b".
            rows.Sort(UpdateItemVM.SortByImportance);
            Assert.Equal(new[] { "a", "z", "a", "b" }, rows.Select(o => o.Title));
            Assert.Equal(ActionImportanceEnum.Critical, rows[0].ActionItemImportance);

            // By date, newest first: "b" (0 days back), the Recommended "a" (1 day), then the two
            // rows 2 days back, which keep the order "a", "z" that the first sort left.
            rows.Sort(UpdateItemVM.SortByDate);
            Assert.Equal(new[] { "b", "a", "a", "z" }, rows.Select(o => o.Title));
            Assert.Equal(ActionImportanceEnum.Recommended, rows[1].ActionItemImportance);

            // The same Sort extension also orders plain integers ascending with duplicates
            // grouped: 2, 1, 2, 1 becomes 1, 1, 2, 2.
            var equalItems = new ObservableCollection<int> { 2, 1, 2, 1 };
            equalItems.Sort((x, y) => x.CompareTo(y));
            Assert.Equal(new[] { 1, 1, 2, 2 }, equalItems);
        }

        [Fact]
        public void SizesAreShownInTheirUnit()
        {
            // The current culture is saved and passed to ConvertSize, while the thread is pinned
            // to the invariant culture so the expected strings use "." on any machine; the finally
            // block restores it.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                // "{@Y}" takes kilobytes, "{@Z}" bytes.
                Assert.Equal("512 KB", FormatUtil.ConvertSize("512", null, "{@Y}", culture));
                // 1536 KB is 1.5 MB, and 2097152 KB is 2048 MB, shown as 2 GB; an empty size gives
                // "0 MB".
                Assert.Equal("1.5 MB", FormatUtil.ConvertSize("1536", null, "{@Y}", culture));
                Assert.Equal("2 GB", FormatUtil.ConvertSize("2097152", null, "{@Y}", culture));
                Assert.Equal("0 MB", FormatUtil.ConvertSize("", null, "{@Y}", culture));
                // In bytes, 512000 / 1024 is 500 KB and 1000000 / 1048576 is about 0.954, shown as
                // 0.95 MB; zero gives "0 MB".
                Assert.Equal("500 KB", FormatUtil.ConvertSize("512000", null, "{@Z}", culture));
                Assert.Equal("0.95 MB", FormatUtil.ConvertSize("1000000", null, "{@Z}", culture));
                Assert.Equal("0 MB", FormatUtil.ConvertSize("0", null, "{@Z}", culture));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void LanguageAndCountryComeFromTheLocale()
        {
            // Mainland China gives simplified Chinese, Hong Kong and Taiwan traditional; other
            // locales keep just the language part, and the country is the region part.
            SharedCommon.Locale = "zh-CN";
            Assert.Equal("zh-hans", SharedCommon.Language);
            Assert.Equal("CN", SharedCommon.Country);
            SharedCommon.Locale = "zh-HK";
            Assert.Equal("zh-hant", SharedCommon.Language);
            SharedCommon.Locale = "zh-TW";
            Assert.Equal("zh-hant", SharedCommon.Language);
            SharedCommon.Locale = "fr-CA";
            Assert.Equal("fr", SharedCommon.Language);
            Assert.Equal("CA", SharedCommon.Country);
        }

        [Fact]
        public void CheckSumIsReadFromTheReplyAndEmptyWhenTheRequestFails()
        {
            // The reply lists two files, and only the entry whose name matches the requested file
            // must supply the checksum; its cdn value comes back through the out parameter.
            string reply = "{\"cdn\":\"https://cdn.vendor.example\",\"files\":[{\"name\":\"other.exe\",\"md5\":\"111\"},{\"name\":\"drv.exe\",\"md5\":\"abc123\"}]}";
            // Only the path for item ob-1 is served; the base constructor set locale en-US, so the
            // template's %country% and %lang% must become US and en for this path to match.
            using (LoopbackServer server = new LoopbackServer(new Dictionary<string, byte[]> { { "/checksum/US/en/ob-1", Encoding.UTF8.GetBytes(reply) } }))
            {
                string template = server.BaseUrl + "/checksum/%country%/%lang%/%itemid%";
                string cdn;

                Assert.Equal("abc123", WebUtil.GetCheckSum(template, "ob-1", out cdn, "drv.exe", true));
                Assert.Equal("https://cdn.vendor.example", cdn);

                // ob-2 has no served path, so the server answers 404, and both the checksum and
                // cdn come back empty rather than throwing.
                Assert.Equal("", WebUtil.GetCheckSum(template, "ob-2", out cdn, "drv.exe", true));
                Assert.Equal("", cdn);
            }
        }

        [Fact]
        public void CertificateWithAChainErrorIsRefusedWhateverItsSubject()
        {
            // The same certificate is passed in every call and only the reported policy errors
            // change, so the verdict rests on those errors alone.
            X509Certificate certificate = new X509Certificate(Convert.FromBase64String(VendorCertificate));
            ServerCertificateValidationScope scope = new ServerCertificateValidationScope();

            Assert.True(scope.ValidateSSLCertificate(null, certificate, null, SslPolicyErrors.None));
            Assert.False(scope.ValidateSSLCertificate(null, certificate, null, SslPolicyErrors.RemoteCertificateChainErrors));
            // A refused chain error is recorded on the scope as error type 1.
            Assert.Equal(1, scope.ErrorType);
            // A chain error together with a name mismatch is still refused.
            Assert.False(scope.ValidateSSLCertificate(null, certificate, null, SslPolicyErrors.RemoteCertificateChainErrors | SslPolicyErrors.RemoteCertificateNameMismatch));
        }

        [Fact]
        public void PCScanWithoutCatalogFails()
        {
            // No catalog variable is set here, since Dispose clears both after each test; the scan
            // must report failure with an empty result, and RunToCompletion fails the test if it
            // never completes.
            ScanResultEventArgs result = RunToCompletion(new PCUpdateDetector());

            Assert.True(result.IsFailed);
            Assert.Empty(result.ScanResult);
        }
    }
}
