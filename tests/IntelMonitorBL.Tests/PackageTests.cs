/*
 * Drives the weekly "prepare" command and the report parsers through the example host. WriteWeek
 * sets up a settings file, a running collector state, two collector samples and the six upload
 * reports. Two prepare runs eight days apart then show that a package is made only on the later
 * run. The later tests call the parser classes directly on reports written into
 * IntelData\UpldReports, then flush IMetricsLog and compare Metrics.txt lines by prefix.
 */
using System.IO;
using System.Linq;
using VAIOCareToolkit.App;
using VAIOCareToolkit.Metrics;
using Xunit;

namespace IntelMonitorBL.Tests
{
    public class PackageTests
    {
        private static void WriteWeek(Host host, string settings)
        {
            // The settings text is the only input that differs between the prepare tests.
            host.Write("Settings.txt", settings);
            host.Write("IntelData/Collector.state", "running");
            // Two samples for the same program on different days. They are summed into Summary.sum
            // in the first prepare test.
            host.Write("IntelData/collector.dat", "2026-11-03T10:00:00,word.exe,Microsoft Word,F,900,3600,1000,2000\n" +
                                                  "2026-11-04T10:00:00,word.exe,Microsoft Word,F,100,600,0,0");
            // Writes the reports into IntelData itself rather than an UpldReports subfolder.
            Reports.WriteAll(host, "IntelData");
        }

        private static void UpdateMetricsFile()
        {
            // Metrics appear in Metrics.txt only after this flush, so tests call it before reading
            // with Host.Metrics.
            AppCore.ApplicationService.GetInstanceOf<IMetricsLog>().UpdateMetricsFile();
        }

        [Fact]
        public void WeeklyTheReportsArePackagedAndTheSamplesSummarized()
        {
            using (var host = new Host())
            {
                WriteWeek(host, "RunIntelMonitor=true");

                // On the first run no upload folder is created and the samples stay in place.
                host.Run("prepare", "2026-11-01");
                Assert.False(Directory.Exists(host.PathOf("IntelData\\UpldReportsLastWeek")));
                Assert.True(File.Exists(host.PathOf("IntelData/collector.dat")));

                // Eight days later the package is made. The metrics lines prove the reports were
                // parsed on the way.
                host.Run("prepare", "2026-11-09");
                Host.Logged(host.Metrics("Plist_Perf"), "top5TotalRunTimeOneMonth\t");
                Host.Logged(host.Metrics("plist"), "Header\tserialNum\tSN1\t");
                // The upload folder must hold exactly the six report names, compared
                // order-independently.
                Assert.Equal(Reports.Names.OrderBy(n => n), Directory.GetFiles(host.PathOf("IntelData\\UpldReportsLastWeek")).Select(Path.GetFileName).OrderBy(n => n));
                // Only the .enc package is left. The intermediate .zip must be gone.
                Assert.True(File.Exists(host.PathOf("IntelData\\performance.000.enc")));
                Assert.False(File.Exists(host.PathOf("IntelData\\performance.000.zip")));
                // Worked example of the summary row. It is stamped with the first prepare date at
                // midnight, and each numeric column is summed: 900+100=1000, 3600+600=4200,
                // 1000+0=1000, 2000+0=2000. The sample count 2 is appended.
                Assert.Equal(new[] { "2026-11-01T00:00:00,word.exe,Microsoft Word,F,1000,4200,1000,2000,2" }, File.ReadAllLines(host.PathOf("IntelData/Summary.sum")));
                // Every .dat sample file is consumed after summarizing.
                Assert.Empty(Directory.GetFiles(host.PathOf("IntelData"), "*.dat"));
                // The collector state reads "running" again once packaging is done.
                Assert.Equal("running", File.ReadAllText(host.PathOf("IntelData/Collector.state")));
            }
        }

        [Fact]
        public void WhenTheSummaryFailsTheStoppedCollectorIsRestarted()
        {
            using (var host = new Host())
            {
                WriteWeek(host, "RunIntelMonitor=true");
                // Appends a row with only two fields, which makes summarizing fail.
                File.AppendAllText(host.PathOf("IntelData/collector.dat"), "\n2026-11-05T10:00:00,word.exe");

                host.Run("prepare", "2026-11-01");
                host.Run("prepare", "2026-11-09");

                // No summary file is left behind after the failure, yet the collector state is
                // still "running".
                Assert.False(File.Exists(host.PathOf("IntelData/Summary.sum")));
                Assert.Equal("running", File.ReadAllText(host.PathOf("IntelData/Collector.state")));
            }
        }

        [Fact]
        public void WithoutRunIntelMonitorThePackageIsMadeButNothingIsSummarized()
        {
            using (var host = new Host())
            {
                WriteWeek(host, "RunIntelMonitor=false");

                host.Run("prepare", "2026-11-01");
                host.Run("prepare", "2026-11-09");

                // With RunIntelMonitor=false the .enc package is still produced, but the samples
                // are neither summarized nor removed.
                Assert.True(File.Exists(host.PathOf("IntelData\\performance.000.enc")));
                Assert.False(File.Exists(host.PathOf("IntelData/Summary.sum")));
                Assert.True(File.Exists(host.PathOf("IntelData/collector.dat")));
            }
        }

        [Fact]
        public void TheParsersLogWhatEachUploadReportHolds()
        {
            using (var host = new Host())
            {
                // Parsers read from IntelData\UpldReports, so the reports are written there.
                Reports.WriteAll(host, "IntelData\\UpldReports");
                var fileData = new CollectIntelFileData();
                Assert.True(fileData.CollectInfoFromBATT());
                Assert.True(fileData.CollectInfoFromTHERM());
                Assert.True(fileData.CollectInfoFromSCP());
                Assert.True(fileData.CollectInfoFromPlist());
                var byVI = new CollectIntelFilesDataByVI();
                Assert.True(byVI.CollectInfoFromPlist());
                // Each of the five tdt profiles is parsed separately, and every call must report
                // success.
                Assert.All(new[] { "SCP", "WIFI", "THERM", "FGND", "BATT" }, profile => Assert.True(byVI.CollectInfoFromTdt(profile)));
                UpdateMetricsFile();

                var top5 = host.Metrics("Plist_Perf").Where(line => line.StartsWith("top5TotalRunTimeOneMonth\t")).Select(line => line.Split('\t')[1]);
                // The asserted six names fit summed run time. The two g.exe rows add to 10:30,
                // which puts it first, and d.exe and e.exe tie at 7:00 for fifth place. f.exe at
                // 6:00 is therefore left out.
                Assert.Equal(new[] { "a.exe", "b.exe", "c.exe", "d.exe", "e.exe", "g.exe" }, top5.OrderBy(n => n));
                Host.Logged(host.Metrics("Plist_Perf"), "top5TotalRunTimeOneMonth\tg.exe\t1|Acme\t", "baseUTCOffset_sec\t32400\t", "default_browser\tchrome\t");
                // The _Total CStateAverages rows carry 35.6 and 40.4, logged rounded as 36 and 40.
                // The 36 entry is the Average over the report span of 604800 seconds. The CPU0 row
                // does not appear.
                Host.Logged(host.Metrics("SCP_Perf"), "MaxClockSpeed\t2400\t",
                    "CPU Utilization\t\t\t36\tAverage\t2026-11-01 00:00:00\t2026-11-08 00:00:00\t604800", "CPU Utilization\t\t\t40\t");
                // One DownType entry per SStatesEvents row, in file order.
                Assert.Equal(new[] { "SSTATE_SHUTDOWN", "SSTATE_SUSPEND", "SSTATE_SUSPENDBOOT" },
                    host.Metrics("SCP_Perf").Where(line => line.StartsWith("SStatesEvents\tDownType\t")).Select(line => line.Split('\t')[2]));
                // BattCycles sums both BATT sections: 12 + 3 = 15, over the whole week.
                Host.Logged(host.Metrics("BATT_Perf"), "BattCycles\t\t\t15\tSum\t2026-11-01 00:00:00\t2026-11-08 00:00:00\t604800");

                // Raw plist rows are logged with the header's column list and the pList period.
                // The second g.exe row is the one expected here.
                Host.Logged(host.Metrics("plist"), "Header\tserialNum\tSN1\t", "Header\tOS_servicePack\tSP1\t",
                    "SN1\tname,ver,type,first,total,runs,kernel,user,read,write,other,faults,desc,company\tg.exe,1,app,2026-11-02,05:30:00,1,0,0,0,0,0,0,G,Acme\t1\tNone\t2026-11-01 00:00:00\t2026-11-08 00:00:00");
                Host.Logged(host.Metrics("SCP"), "VersionDate\tscp 5.0\t", "Header\tSerialNum\tSN1\t", "Header\tMaxClockSpeed\t2400\t",
                    "SN1\tTime,Cpu,C1,C3,Utilization,C6\t2026-11-08 00:00:00,_Total,10,20,40.4,5\t1\tNone\t2026-11-01 00:00:00\t2026-11-08 00:00:00",
                    "SN1\tFreq,Percent\t2400,80\t", "SN1\tLocal DownTime,Local UpTime,UTC DownTimestamp(FileTime format),UTC UpTimestamp(FileTime format),DownType\t2026-11-04 12:00:00,2026-11-04 13:00:00,5,6,SSTATE_SUSPENDBOOT\t");
                // Each BATT section keeps its own VersionDate and Start/End, so the two cycle
                // counts are logged with different periods.
                Host.Logged(host.Metrics("BATT"), "Header\tSerialNum\tSN1\t", "Header\tOS\tWindows\t", "VersionDate\tbatt r1\t", "VersionDate\tbatt r2\t",
                    "SN1\tBattery,Cycles\tBATT0,12\t1\tNone\t2026-11-01 00:00:00\t2026-11-04 00:00:00", "SN1\tBattery,Cycles\tBATT0,3\t1\tNone\t2026-11-04 00:00:00\t2026-11-08 00:00:00",
                    "SN1\tTime,Percent\t2026-11-01 10:00:00,80\t", "SN1\tTime,Level\t2026-11-01 10:00:00,60\t");
                Host.Logged(host.Metrics("THERM"), "Header\tModel\tVAIO\t", "VersionDate\ttherm r1\t", "SN1\tCore,Average,StdDev\t0,45,3\t");
                Host.Logged(host.Metrics("FGND"), "VersionDate\tfgnd r1\t", "SN1\tExe,Width,Height\tword.exe,1280,800\t", "SN1\tExe,Seconds\tword.exe,3600\t");
                Host.Logged(host.Metrics("WIFI"), "VersionDate\twifi 1.0\t", "Header\tAdapter\tIntel\t", "SN1\tState,Seconds\tconnected,3000\t1\tNone\t2026-11-01 00:00:00",
                    "SN1\tFrom,To\toff,on\t", "SN1\tSsid,Seconds\thome,3000\t", "SN1\tCode,Count\t5,1\t", "SN1\tBssid,Ssid\taa:bb,home\t",
                    "SN1\tRss,Seconds\t-50,3000\t", "SN1\tChannel,Seconds\t6,3000\t", "SN1\tLocale,Seconds\tJP,3000\t");
            }
        }

        [Fact]
        public void WithoutUpldReportsTheParsersFailAndLogNothing()
        {
            using (var host = new Host())
            {
                // Writes the reports directly into IntelData instead of UpldReports.
                Reports.WriteAll(host, "IntelData");

                Assert.False(new CollectIntelFileData().CollectInfoFromPlist());
                Assert.False(new CollectIntelFileData().CollectInfoFromSCP());
                Assert.False(new CollectIntelFilesDataByVI().CollectInfoFromPlist());
                Assert.False(new CollectIntelFilesDataByVI().CollectInfoFromTdt("BATT"));
                UpdateMetricsFile();
                // Metrics.txt exists after the flush but holds no lines.
                Assert.Empty(File.ReadAllLines(host.PathOf("Metrics.txt")));
            }
        }
    }
}
