/*
 * Holds the collector's upload reports and Windows event XML as the tests write them. Names and
 * Texts are parallel arrays: entry i of Texts is the line list of the file named Names[i].
 * WriteAll writes each as CRLF lines with a final CRLF. The BATT, THERM and FGND texts start with
 * FileHeader's file-level section. Event builds one event element, and Boot, Shutdown and Crash
 * fill its provider, ID, level and Data fields for the cases the report tests need.
 */
using System;
using System.Linq;

namespace IntelMonitorBL.Tests
{
    /// <summary>The collector's upload reports (Windows text, CRLF) and Windows events, as the tests write them.</summary>
    public static class Reports
    {
        /// <summary>
        /// Order must match Texts, because WriteAll pairs the two arrays by index.
        /// </summary>
        public static readonly string[] Names = { "2026-11-08.plist", "2026-11-08_SCP.tdt", "2026-11-08_BATT.tdt", "2026-11-08_THERM.tdt", "2026-11-08_FGND.tdt", "2026-11-08_WIFI.tdt" };

        /// <summary>
        /// The plist uses a key=value header and a pList block whose line carries start, end and
        /// day count. The tdt files use [Section] markers, with column names either on the next
        /// line or after the marker, and blank lines end sections.
        /// </summary>
        private static readonly string[][] Texts =
        {
            new[]
            {
                "<header>", "dailyHeader=1", "serialNum=SN1", "baseUTCOffset_sec=32400", "OS_servicePack=SP1", "default_browser=chrome",
                "columns=name,ver,type,first,total,runs,kernel,user,read,write,other,faults,desc,company", "</header>",
                "<pList:2026-11-01 00:00:00,2026-11-08 00:00:00,7>",
                "a.exe,1,app,2026-11-01,10:00:00,1,0,0,0,0,0,0,A,Acme", "b.exe,1,app,2026-11-01,09:00:00,1,0,0,0,0,0,0,B,Acme",
                "c.exe,1,app,2026-11-01,08:00:00,1,0,0,0,0,0,0,C,Acme", "d.exe,1,app,2026-11-01,07:00:00,1,0,0,0,0,0,0,D,Acme",
                "e.exe,1,app,2026-11-01,07:00:00,1,0,0,0,0,0,0,E,Acme", "f.exe,1,app,2026-11-01,06:00:00,1,0,0,0,0,0,0,F,Acme",
                "g.exe,1,app,2026-11-01,05:00:00,1,0,0,0,0,0,0,G,Acme", "g.exe,1,app,2026-11-02,05:30:00,1,0,0,0,0,0,0,G,Acme", "</pList>"
            },
            new[]
            {
                "[VersionDate]", "scp 5.0", "[Header]", "SerialNum,Version,MaxClockSpeed,Start,End", "SN1,5,2400,2026-11-01 00:00:00,2026-11-08 00:00:00",
                "[CStateAverages]", "Time,Cpu,C1,C3,Utilization,C6", "2026-11-01 00:00:00,_Total,10,20,35.6,5", "2026-11-01 00:00:00,CPU0,10,20,30,5",
                "2026-11-08 00:00:00,_Total,10,20,40.4,5", "[PStateHistograms]", "Freq,Percent", "2400,80",
                "[SStatesEvents]", "LocalDown,LocalUp,UTCDown,UTCUp,DownType", "2026-11-02 22:00:00,2026-11-03 07:00:00,1,2,SSTATE_SHUTDOWN",
                "2026-11-03 12:00:00,2026-11-03 13:00:00,3,4,SSTATE_SUSPEND", "2026-11-04 12:00:00,2026-11-04 13:00:00,5,6,SSTATE_SUSPENDBOOT"
            },
            FileHeader("batt").Concat(new[]
            {
                "[VersionDate]", "batt r1", "[HeaderV5]Start,End", "2026-11-01 00:00:00,2026-11-04 00:00:00", "[Power-BattCycles]Battery,Cycles", "BATT0,12",
                "[SystemChargeDischarge]Time,Percent", "2026-11-01 10:00:00,80", "[Brightness]Time,Level", "2026-11-01 10:00:00,60", "",
                "[VersionDate]", "batt r2", "[HeaderV5]Start,End", "2026-11-04 00:00:00,2026-11-08 00:00:00", "[Power-BattCycles]Battery,Cycles", "BATT0,3",
                "[SystemChargeDischarge]Time,Percent", "2026-11-05 10:00:00,70", ""
            }).ToArray(),
            FileHeader("therm").Concat(new[]
            {
                "[VersionDate]", "therm r1", "[HeaderV5]Start,End", "2026-11-01 00:00:00,2026-11-08 00:00:00", "[CoreTempOffsetData]Core,Average,StdDev", "0,45,3"
            }).ToArray(),
            FileHeader("fgnd").Concat(new[]
            {
                "[VersionDate]", "fgnd r1", "[HeaderV5]Start,End", "2026-11-01 00:00:00,2026-11-08 00:00:00", "[FgndExeWinSize]Exe,Width,Height",
                "word.exe,1280,800", "[FgndExeTime]Exe,Seconds", "word.exe,3600", ""
            }).ToArray(),
            new[]
            {
                "[VersionDate]", "wifi 1.0", "[HeaderV5]SerialNum,Adapter,Driver,Start,End", "SN1,Intel,1.2,2026-11-01 00:00:00,2026-11-08 00:00:00",
                "[WifiStates]State,Seconds", "connected,3000", "[WifiStateTransit]From,To", "off,on", "[WifiConnected]Ssid,Seconds", "home,3000",
                "[WifiErrors]Code,Count", "5,1", "[WifiAccessPoints]Bssid,Ssid", "aa:bb,home", "[WifiRss]Rss,Seconds", "-50,3000",
                "[WifiChannel]Channel,Seconds", "6,3000", "[WifiLocales]Locale,Seconds", "JP,3000", ""
            }
        };

        /// <summary>
        /// The file-level header gives SerialNum, Model and OS ahead of the per-section VersionDate
        /// and HeaderV5 blocks.
        /// </summary>
        private static string[] FileHeader(string version)
        {
            return new[] { "[VersionDate]", version, "[HeaderV5]SerialNum,Model,OS,Start,End", "SN1,VAIO,Windows,2026-11-01 00:00:00,2026-11-08 00:00:00" };
        }

        public static void WriteAll(Host host, string folder)
        {
            // Names and Texts must have the same length, or indexing Texts throws.
            for (var i = 0; i < Names.Length; i++)
                host.Write(folder + "/" + Names[i], string.Join("\r\n", Texts[i]) + "\r\n");
        }

        public static string Event(string provider, int id, int level, DateTime time, params object[] data)
        {
            // TimeCreated is written in UTC with seven zero fraction digits and a literal Z. Each
            // extra data value becomes its own Data element, in order.
            return string.Format("<Event><System><Provider Name=\"{0}\"/><EventID>{1}</EventID><Level>{2}</Level><Task>0</Task><Keywords>0</Keywords>" +
                "<TimeCreated SystemTime=\"{3:yyyy-MM-ddTHH:mm:ss}.0000000Z\"/></System><EventData>{4}</EventData></Event>",
                provider, id, level, time.ToUniversalTime(), string.Concat(data.Select(d => "<Data>" + d + "</Data>")));
        }

        public static string Boot(DateTime time, int milliseconds)
        {
            // Event ID 100 from the diagnostics provider. The duration is the sixth Data value,
            // after a 2, two copies of the local timestamp and two zeros.
            return Event("Microsoft-Windows-Diagnostics-Performance", 100, 2, time, 2, time.ToString("s"), time.ToString("s"), 0, 0, milliseconds);
        }

        public static string Shutdown(DateTime time, int milliseconds)
        {
            // Event ID 200, with the duration as the fifth Data value.
            return Event("Microsoft-Windows-Diagnostics-Performance", 200, 2, time, 2, time.ToString("s"), time.ToString("s"), milliseconds);
        }

        public static string Crash(DateTime time, string bucket, string eventName, params object[] parameters)
        {
            // Event 1001 at level 4 from Windows Error Reporting. Data starts with the bucket, 4,
            // the event name, "Not available" and 0, followed by any extra parameters.
            return Event("Windows Error Reporting", 1001, 4, time, new object[] { bucket, 4, eventName, "Not available", 0 }.Concat(parameters).ToArray());
        }
    }
}
