/*
 * Runs the collect verb twice over one prepared week of collector samples and event-log crashes,
 * then checks the metrics lines and the registry value the runs leave. The two tests differ only
 * in the UnResolvedBIds setting, which decides whether crash buckets are logged next to the
 * bandwidth metric.
 */
using System;
using VAIOCare.Utilities.VCUtilities;
using Xunit;

namespace IntelMonitorBL.Tests
{
    public class CollectTests
    {
        /// <summary>
        /// The sample's net bytes are 604800 * 5000, so over the 604800-second week that ends at
        /// the second run they average 5000 bytes a second, which the expected NetworkBandwidth
        /// line carries as 5. Three crashes fall inside that week; the fourth comes ten days before
        /// the second run, so it lies outside the week and must not appear.
        /// </summary>
        private static void WriteWeek(Host host, string settings)
        {
            host.Write("Settings.txt", settings);
            host.Write("IntelData/collector.dat", "2026-11-08T10:00:00,word.exe,Microsoft Word,F,900,3600,1000000," + 604800L * 5000);
            host.WriteLog("Application",
                Reports.Crash(new DateTime(2026, 11, 7, 10, 0, 0), "bucket1", "APPCRASH", "app.exe", "1.0", "x", "dep.dll", "2.0"),
                Reports.Crash(new DateTime(2026, 11, 6, 10, 0, 0), "bucket2", "MoAppCrash", "pkg", "x", "3.1", "x", "mo.dll", "4.2"),
                Reports.Crash(new DateTime(2026, 11, 5, 10, 0, 0), "bucket3", "BlueScreen"),
                Reports.Crash(new DateTime(2026, 10, 30, 10, 0, 0), "bucket4", "APPCRASH", "old.exe", "1.0", "x", "old.dll", "1.0"));
        }

        [Fact]
        public void WeeklyTheReportAndTheLastWeeksCrashBucketsBecomeMetrics()
        {
            using (var host = new Host())
            {
                WriteWeek(host, "UnResolvedBIds=true");

                // The first run logs no metrics and only stores its own date, formatted
                // yyyy/MM/dd, under IntelDataLastCollected.
                host.Run("collect", "2026-11-01");
                Assert.Empty(host.Metrics("VAIOCare"));
                Assert.Equal("2026/11/01", VCCommonFunc.GetRegistryValue("IntelDataLastCollected"));

                // Eight days later, the second run logs the week that ends at its own date and
                // moves IntelDataLastCollected forward to that date.
                host.Run("collect", "2026-11-09");
                var metrics = host.Metrics("VAIOCare");
                Host.Logged(metrics,
                    "NetworkBandwidth\t\t\t5\tIntegral\t2026-11-02 00:00:00\t2026-11-09 00:00:00\t604800",
                    "DiskBandwidth\t", "CPUAvailable\t", "busyproc\tword.exe\t", "FrequentlyUsedApps\tword.exe\t",
                    "InitialStartupTime\t", "StartupTime\t", "ShutdownTime\t", "InvalidDataCutoffCount\tStartupTimeCutoff\t", "WindowsFailure\t",
                    "UnresolvedIssues\tAPPCRASH\tBacketID|bucket1\t1\tNone\t2026-11-07 10:00:00",
                    "UnresolvedIssues\tAPPCRASH\tAppInfo|app.exe|1.0\t", "UnresolvedIssues\tAPPCRASH\tDependcyInfo|dep.dll|2.0\t",
                    "UnresolvedIssues\tMoAppCrash\tBacketID|bucket2\t", "UnresolvedIssues\tMoAppCrash\tAppInfo|pkg|3.1\t",
                    "UnresolvedIssues\tMoAppCrash\tDependcyInfo|mo.dll|4.2\t", "UnresolvedIssues\tBlueScreen\tBacketID|bucket3\t");
                Assert.DoesNotContain(metrics, line => line.Contains("bucket4") || line.Contains("old.exe"));
                Assert.Equal("2026/11/09", VCCommonFunc.GetRegistryValue("IntelDataLastCollected"));
            }
        }

        [Fact]
        public void WithoutTheUnResolvedBIdsFeatureNoCrashBucketIsLogged()
        {
            using (var host = new Host())
            {
                WriteWeek(host, "UnResolvedBIds=false");

                // With the feature off, the same two runs still log network bandwidth, but no line
                // may start with UnresolvedIssues.
                host.Run("collect", "2026-11-01");
                host.Run("collect", "2026-11-09");

                var metrics = host.Metrics("VAIOCare");
                Host.Logged(metrics, "NetworkBandwidth\t");
                Assert.DoesNotContain(metrics, line => line.StartsWith("UnresolvedIssues"));
            }
        }
    }
}
