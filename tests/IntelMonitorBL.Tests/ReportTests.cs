/*
 * Checks the XML performance report that "report 7" prints. The checks cover comparisons of two
 * periods built from collector samples, program lists filtered by IgnoreList.xml, the startup-app
 * count, boot and shutdown averages, and crash counts from event logs or minidumps. Sample builds
 * collector.dat rows with a fixed 600 in the sixth field. Check, Names and Attributes pull
 * attribute values out of the report for compact assertions.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace IntelMonitorBL.Tests
{
    public class ReportTests
    {
        /// <summary>
        /// Seconds in a week. Byte and busy values below are scaled by it so that spread over a
        /// week they give round rates.
        /// </summary>
        private const long Week = 604800;

        private static string Sample(DateTime time, string module, string description, string foreground, long busy, long disk, long net)
        {
            // The "s" format writes sortable local time without an offset.
            return string.Join(",", time.ToString("s"), module, description, foreground, busy, 600, disk, net);
        }

        private static string[] Check(XElement report, string topic)
        {
            // Single throws unless exactly one check carries the topic.
            var check = report.Elements("check").Single(e => e.Attribute("HelpTopic").Value == topic);
            return new[] { "Result1", "Result2", "Result3" }.Select(a => check.Attribute(a).Value).ToArray();
        }

        private static string[] Names(XElement report, string section)
        {
            return report.Elements(section).Select(e => e.Attribute("Name").Value).ToArray();
        }

        private static string[] Attributes(XElement report, string section, params string[] names)
        {
            return names.Select(n => report.Element(section).Attribute(n).Value).ToArray();
        }

        [Fact]
        public void TheReportComparesBothPeriodsAndListsTheProgramsLessTheIgnoreList()
        {
            using (var host = new Host())
            {
                var now = DateTime.Now;
                // Lines starting with "#" are mixed in with the rows. The previous-week rows are
                // ten days old, and this week's rows fall within the last three days.
                host.Write("IntelData/collector.dat", string.Join("\n",
                    "# previous week",
                    Sample(now.AddDays(-10), "chrome.exe", "Google Chrome", "F", 100, Week * 1000000, Week * 1000),
                    Sample(now.AddDays(-10), "svchost.exe", "Host Process", "B", Week / 10, 0, 0),
                    "# this week",
                    Sample(now.AddDays(-1), "chrome.exe", "Google Chrome", "F", 200, 0, Week * 2000),
                    Sample(now.AddHours(-23), "chrome.exe", "Google Chrome", "F", 150, 0, 0),
                    Sample(now.AddHours(-22), "chrome.exe", "Google Chrome", "F", 150, 0, 0),
                    Sample(now.AddDays(-2), "word.exe", "Microsoft Word", "F", 900, Week * 3000000, 0),
                    Sample(now.AddDays(-2), "svchost.exe", "Host Process", "B", Week / 5 - 960, 0, 0),
                    Sample(now.AddDays(-3), "indexer.exe", "Search Indexer", "B", 960, 0, 0)));
                // The ignore entry is uppercase while the samples use "svchost.exe". The asserted
                // lists leave Host Process out.
                host.Write("IgnoreList.xml", "<IgnoreList><Process>SVCHOST.EXE</Process></IgnoreList>");
                // Unit strings are looked up by key, and "KB/s" and "MB/s" come from this file.
                host.Write("Strings/OneClickCare.txt", "05.00_Tiles_KB=KB/s\n05.00_Tiles_MB=MB/s");
                host.Write("Startup/mail.lnk", "");
                host.Write("Startup/backup.lnk", "");

                var report = host.Report(7);

                // Network: Week*1000 bytes last week and Week*2000 this week give 1.00 and 2.00
                // KB/s, and the third value is the 100 percent rise.
                Assert.Equal(new[] { "1.00 KB/s", "2.00 KB/s", "100" }, Check(report, "NetworkBandwidth"));
                // Disk works the same way: 1.00 MB/s against 3.00 MB/s, a rise of 200 percent.
                Assert.Equal(new[] { "1.00 MB/s", "3.00 MB/s", "200" }, Check(report, "DiskBandwidth"));
                // Last week's only busy row is Week/10, which matches 90.00% available.
                Assert.Equal(new[] { "90.00%", "80.00%", "-11" }, Check(report, "CPUAvailable"));
                Assert.Equal(new[] { "Search Indexer", "Microsoft Word", "Google Chrome" }, Names(report, "busyproc"));
                Assert.Equal(new[] { "Google Chrome", "Microsoft Word" }, Names(report, "mostInv"));
                Assert.Equal(new[] { "Search Indexer" }, Names(report, "mostBusyBack"));
                // One per .lnk file written under Startup.
                Assert.Equal("2", report.Element("TotalStartupApp").Attribute("apps").Value);
            }
        }

        [Fact]
        public void TheReportAveragesStartupAndShutdownAndCountsFailuresFromTheEventLogs()
        {
            using (var host = new Host())
            {
                var now = DateTime.Now;
                host.Write("Strings/OneClickCare.txt", "5.25_intelMonitor_minute=min\n5.25_intelMonitor_second=s");
                // Boots and shutdowns go to the diagnostics log, crashes to Application, and
                // system failures to System.
                host.WriteLog("Microsoft-Windows-Diagnostics-Performance_Operational",
                    Reports.Boot(now, 20000), Reports.Boot(now.AddDays(-2), 100000), Reports.Boot(now.AddDays(-3), 110000),
                    Reports.Boot(now.AddDays(-4), 700000), Reports.Boot(now.AddDays(-40), 1000),
                    Reports.Shutdown(now, 8000), Reports.Shutdown(now.AddDays(-2), 12000));
                host.WriteLog("Application",
                    Reports.Crash(now.AddDays(-5), "b1", "APPCRASH"), Reports.Crash(now.AddDays(-10), "b2", "APPCRASH"),
                    Reports.Crash(now.AddDays(-45), "b3", "APPCRASH"), Reports.Crash(now.AddDays(-70), "b4", "APPCRASH"),
                    Reports.Event("Application Error", 1001, 2, now.AddDays(-5)));
                host.WriteLog("System",
                    Reports.Event("EventLog", 1003, 2, now.AddDays(-3)), Reports.Event("EventLog", 1003, 4, now.AddDays(-3)),
                    Reports.Event("EventLog", 1003, 2, now.AddDays(-40)));

                var report = host.Report(7);

                // The asserted 1 min 16 s is the mean of the 20000, 100000 and 110000 ms boots
                // (76,666 ms). The 700000 ms boot and the 40-day-old one are not in it. "first"
                // equals the boot written at now.
                Assert.Equal(new[] { "1 min 16 s", "0 min 20 s", "1" }, Attributes(report, "BootTime", "time", "first", "result"));
                // (8000 + 12000) / 2 = 10 s, and "first" is the 8000 ms shutdown written at now.
                Assert.Equal(new[] { "0 min 10 s", "0 min 8 s", "0" }, Attributes(report, "ShutdownTime", "time", "first", "result"));
                Assert.Equal(new[] { "2", "1", "1" }, Attributes(report, "TotalCrashApp", "crashNow", "crashBefore", "crashDiff"));
                // Only one of the three EventLog 1003 entries counts. They differ in level (2 or
                // 4) and age (3 or 40 days).
                Assert.Equal("1", report.Element("TotalWindowCrash").Attribute("crashNow").Value);
            }
        }

        [Fact]
        public void WithoutSystemFailureEventsWindowsFailuresAreTheMinidumps()
        {
            using (var host = new Host())
            {
                // The minidump folder sits under the Host's home, and no System log is written for
                // this test.
                host.Write("SystemDrive\\minidump/a.dmp", "");
                host.Write("SystemDrive\\minidump/b.dmp", "");

                Assert.Equal("2", host.Report(7).Element("TotalWindowCrash").Attribute("crashNow").Value);
            }
        }
    }
}
