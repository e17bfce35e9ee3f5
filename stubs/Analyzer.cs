// Stand-in for Intel's analyzer (namespace Analyzer) and collector (namespace IntelMonitor): only the members
// IntelMonitorBL calls, computed from the collector's files in the Intel data folder.
// Samples: the *.dat files, one sample a line ('#' lines and blank lines skipped), comma-separated:
//   local time (yyyy-MM-ddTHH:mm:ss),module name,description,F (foreground) or B (background),
//   busy seconds,run seconds,disk bytes,net bytes
// Summary.sum, written by Summarize.saveInterval, holds per-module totals in the same form, dated at the start of the
// summarized interval, with the number of samples summed as a ninth field.
// Reports: the collector's *.plist and *.tdt files, which an Interval made with SaveForUpload = Write copies into
// <folder>\UpldReports.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using VAIOCare.Utilities.VCUtilities;

namespace Analyzer
{
    public class SampleModule
    {
        public string Name { get; set; }
    }

    public class SampleProcess
    {
        public SampleModule MainModule { get; set; }
        public string ProcessDescription { get; set; }
        public long Busytime { get; set; }
        public int nInvocations { get; set; }
        public TimeSpan Runtime { get; set; }
    }

    internal class Sample
    {
        public DateTime Time;
        public string Module, Description;
        public bool Foreground;
        public long Busy, Run, Disk, Net;
        public int Count;
    }

    public class Interval
    {
        public class dtConfigInfo
        {
            public enum SaveDtreeFlag { noWrite, Write }
            public enum SaveForUploadFlag { noWrite, Write }
            public enum SaveAsPreviousFlag { noWrite, Write }
            public enum SaveDatForUploadFlag { }
            public enum RequestPeerReptFlag { }

            public dtConfigInfo(SaveDtreeFlag saveDtree, SaveForUploadFlag saveForUpload, SaveAsPreviousFlag saveAsPrevious, string peer)
            {
                SaveForUpload = saveForUpload;
            }

            public SaveForUploadFlag SaveForUpload;
            public SaveDatForUploadFlag SaveDatForUpload;
            public RequestPeerReptFlag RequestPeerRept;
        }

        public class dtSysInfo
        {
            public dtSysInfo(string hardware, string os, string osName, string servicePack, string bios, string lastBoot)
            {
            }
        }

        public DateTime intervalstart;
        public DateTime intervalend;
        internal readonly List<Sample> Samples = new List<Sample>();

        public Interval(string path, DateTime start, DateTime end, dtConfigInfo config, dtSysInfo sysInfo)
        {
            intervalstart = start;
            intervalend = end;
            foreach (var file in Directory.GetFiles(path, "*.dat").Concat(Directory.GetFiles(path, Summarize.FileName)))
            {
                foreach (var line in File.ReadAllLines(file))
                {
                    if (line.Trim().Length == 0 || line.StartsWith("#"))
                        continue;
                    var f = line.Split(',');
                    var sample = new Sample
                    {
                        Time = DateTime.Parse(f[0], CultureInfo.InvariantCulture),
                        Module = f[1],
                        Description = f[2],
                        Foreground = f[3] == "F",
                        Busy = long.Parse(f[4]),
                        Run = long.Parse(f[5]),
                        Disk = long.Parse(f[6]),
                        Net = long.Parse(f[7]),
                        Count = f.Length > 8 ? int.Parse(f[8]) : 1
                    };
                    if (start <= sample.Time && sample.Time <= end)
                        Samples.Add(sample);
                }
            }
            if (config.SaveForUpload == dtConfigInfo.SaveForUploadFlag.Write)
            {
                var upload = path + "\\UpldReports";
                Directory.CreateDirectory(upload);
                foreach (var report in Directory.GetFiles(path, "*.plist").Concat(Directory.GetFiles(path, "*.tdt")))
                    File.Copy(report, Path.Combine(upload, Path.GetFileName(report)), true);
            }
        }

        private double Seconds
        {
            get { return Math.Max((intervalend - intervalstart).TotalSeconds, 1); }
        }

        /// <summary>Disk bytes per second; samples: how many samples carried disk bytes.</summary>
        public double DeliveredDiskBW(out int samples)
        {
            return Delivered(s => s.Disk, out samples);
        }

        /// <summary>Net bytes per second; samples: how many samples carried net bytes.</summary>
        public double DeliveredNetBW(out int samples)
        {
            return Delivered(s => s.Net, out samples);
        }

        private double Delivered(Func<Sample, long> bytes, out int samples)
        {
            var carrying = Samples.Where(s => bytes(s) > 0).ToList();
            samples = carrying.Sum(s => s.Count);
            return carrying.Sum(bytes) / Seconds;
        }

        /// <summary>Background busy time over the interval's length, 0 to 1.</summary>
        public double BackgroundLoad
        {
            get { return Math.Min(1, Samples.Where(s => !s.Foreground).Sum(s => s.Busy) / Seconds); }
        }

        public IEnumerable<SampleProcess> AllIntenseProcesses()
        {
            return Processes(s => true);
        }

        public IEnumerable<SampleProcess> IntenseProcesses()
        {
            return Processes(s => s.Foreground);
        }

        public IEnumerable<SampleProcess> BackgroundProcesses()
        {
            return Processes(s => !s.Foreground);
        }

        // One process a module, busiest first.
        private IEnumerable<SampleProcess> Processes(Func<Sample, bool> which)
        {
            return Samples.Where(which).GroupBy(s => s.Module).Select(g => new SampleProcess
            {
                MainModule = new SampleModule { Name = g.Key },
                ProcessDescription = g.First().Description,
                Busytime = g.Sum(s => s.Busy),
                nInvocations = g.Sum(s => s.Count),
                Runtime = TimeSpan.FromSeconds(g.Sum(s => s.Run))
            }).OrderByDescending(p => p.Busytime).ToList();
        }
    }

    public static class Summarize
    {
        internal const string FileName = "Summary.sum";

        /// <summary>Saves the interval's per-module totals to the summary file in path, after those saved before when append.</summary>
        public static void saveInterval(Interval interval, string path, bool append)
        {
            var lines = interval.Samples.GroupBy(s => new { s.Module, s.Foreground }).Select(g => string.Join(",",
                interval.intervalstart.ToString("s", CultureInfo.InvariantCulture), g.Key.Module, g.First().Description,
                g.Key.Foreground ? "F" : "B", g.Sum(s => s.Busy), g.Sum(s => s.Run), g.Sum(s => s.Disk), g.Sum(s => s.Net),
                g.Sum(s => s.Count))).ToList();
            var file = Path.Combine(path, FileName);
            if (append)
                File.AppendAllLines(file, lines);
            else
                File.WriteAllLines(file, lines);
        }
    }
}

namespace IntelMonitor
{
    /// <summary>Plain stand-in for the collector: its state is the word in Collector.state in the Intel data folder.</summary>
    public static class IntelMonitor
    {
        private static string StateFile
        {
            get { return Path.Combine(VCPathManager.IntelDataFolderPath, "Collector.state"); }
        }

        public static bool IsCollectorRunning()
        {
            return File.Exists(StateFile) && File.ReadAllText(StateFile).Trim() == "running";
        }

        public static void ToggleCollector(bool run)
        {
            File.WriteAllText(StateFile, run ? "running" : "stopped");
        }
    }
}
