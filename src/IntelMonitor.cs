/*
 * Gathers Windows performance and reliability figures into an XML report tagged "Performance",
 * optionally logs them as metrics, and packages collected data files for upload. SetIntelData
 * builds two back-to-back Interval windows ending at _currentDateTime. ConstructReport compares
 * those windows, lists busy processes, and adds boot, shutdown and crash figures read from event
 * logs through wevtutil. Initialize must run first, because it creates the _xmlReport that every
 * entry helper appends to. PrepareIntelData and CollectSingleIntelLogs do the weekly work only
 * inside the agent service host and otherwise forward through a proxy, with registry dates setting
 * how often each step runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Linq;
using System.Text;
using Analyzer;
using VAIOCare.Utilities.KeyUtilities;
using VAIOCare.Utilities.VCUtilities;
using VAIOCareToolkit.APIs;
using VAIOCareToolkit.App;
using VAIOCareToolkit.KnownPath;
using VAIOCareToolkit.Localization;
using VAIOCareToolkit.Metrics;
using VAIOCareToolkit.PubSub;
using GZip = VAIOCare.Utilities.KeyUtilities.GZip;

namespace IntelMonitorBL
{
    /// <summary>
    /// MEF exports this class as IMonitor with a shared creation policy, so one instance per
    /// container serves every importer. Its fields, including the cached event query output and
    /// _currentDateTime, persist between calls.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IMonitor))]
    public class IntelMonitor : IMonitor
    {
        /// <summary>
        /// Registry value name holding the time PackageIntelData last ran through
        /// CreateWeeklyIntelReport. It is written from FormattedDateTime and read back through
        /// GetRegistryDate.
        /// </summary>
        private const string RegistryValueIntelPerfLastCollected = "IntelPerfLastCollected";
        /// <summary>
        /// Registry value name holding the time CreateWeeklyMetricsReport last built the metrics
        /// report; it uses the same write and read path as the value above.
        /// </summary>
        private const string RegistryValueIntelDataLastCollected = "IntelDataLastCollected";
        /// <summary>
        /// Serves both as the resource set name for every localized string lookup and as the plugin
        /// name IntelCollectionEnabled matches among configuration replies.
        /// </summary>
        private const string OneClickCareBLRes = "OneClickCare";
        /// <summary>
        /// wevtutil arguments: qe queries the Application log, /rd:true returns newest events
        /// first, /f:xml emits each event as XML, and the XPath filter keeps event ID 1001 only.
        /// </summary>
        private const string Application1001EventsQuery = @"qe Application /rd:true /f:xml /q:*[System[EventID=1001]]";
        /// <summary>
        /// Same shape for the System log, filtered to Level 2 (Error) events with ID 1003;
        /// GetWindowsCrashListCount counts these.
        /// </summary>
        private const string System1003EventQuery = @"qe System /rd:true /f:xml /q:*[System[(Level=2)][(EventID=1003)]]";

        //Run wevtutil command to get the event logs for diagnostics performance
        private const string DiagnosticsQuery = @"qe Microsoft-Windows-Diagnostics-Performance/Operational /rd:true /f:xml /q:*[System[(EventID={0})]]";

        /// <summary>
        /// Older of the two comparison windows. It is null until SetIntelData succeeds.
        /// ConstructReport reads it without a null check inside its first try block, so a missing
        /// window only drops that block's rows.
        /// </summary>
        private Interval _intervalfirst;
        /// <summary>
        /// Newer window, ending at _currentDateTime. Its start and end ticks stamp every period
        /// metrics entry ConstructReport logs, and its process lists feed the report's process
        /// sections.
        /// </summary>
        private Interval _intervalsecond;
        /// <summary>
        /// Only CreateInterval uses this helper, to read hardware, OS, BIOS and service pack
        /// strings. Initialize may replace the shared singleton with a culture-specific instance.
        /// </summary>
        private VCCommonFunc _vcCommon = VCCommonFunc.Instance;
        /// <summary>
        /// Fixed en-US culture, so stored date strings and event timestamps parse the same way
        /// whatever the machine's regional settings are.
        /// </summary>
        private readonly CultureInfo _culture = new CultureInfo("en-US");

        /// <summary>
        /// Raw wevtutil output for diagnostic event 100, filled on the first SubmitQuery of that
        /// type and reused afterwards. Nothing in this class clears it, so later averages on this
        /// instance read the same output.
        /// </summary>
        private string _diagnostics100Events;
        /// <summary>
        /// Same cache for diagnostic event 200, which feeds the shutdown averages.
        /// </summary>
        private string _diagnostics200Events;
        /// <summary>
        /// Reference clock for every date window and stored timestamp. It starts at construction
        /// time and is replaced by PrepareIntelData and CollectSingleIntelLogs with the time passed
        /// in.
        /// </summary>
        private DateTime _currentDateTime = DateTime.Now;
        /// <summary>
        /// Report root. AddBasicEntry and AddTaskEntry append children to it, so it must exist
        /// before ConstructReport runs, and it keeps growing until Initialize replaces it.
        /// </summary>
        private XMLWrapper _xmlReport;
        /// <summary>
        /// Lowercased module names that WriteProcessList skips; the list is empty when the ignore
        /// file is absent or fails to load.
        /// </summary>
        private List<string> _ignoreList;
        /// <summary>
        /// Backing field for FormattedDateTime, filled on first use.
        /// </summary>
        private string _formattedDateTime;
        #region IMonitor Implementation

        /// <summary>
        /// Replaces the common helper only when both arguments are given, then starts a fresh
        /// report and reloads the ignore list. Calling it again discards every entry the earlier
        /// report held.
        /// </summary>
        public void Initialize(string languagePath = null, string cultureFolder = null)
        {
            if (languagePath != null && cultureFolder != null)
                _vcCommon = new VCCommonFunc(languagePath, false) { CultureFolder = cultureFolder };

            _xmlReport = new XMLWrapper { Tag = "Performance" };
            LoadIgnoreList();
        }

        /// <summary>
        /// Builds two equal windows of interval days that meet at now minus interval. With interval
        /// 7 and now on day 15, _intervalsecond covers day 8 to day 15 and _intervalfirst covers
        /// day 1 to day 8. It then clears XML files and the UpldReports folder from the data
        /// folder. Returns true only when every step completes; on an exception the fields may hold
        /// a mix of new and earlier windows.
        /// </summary>
        public bool SetIntelData(int interval)  // interval of the period
        {
            bool result = false;
            try
            {
                // The two configurations differ only in the SaveAsPrevious flag: the older window
                // is built with Write and the newer one with noWrite.
                var dtelConfig = new Interval.dtConfigInfo(Interval.dtConfigInfo.SaveDtreeFlag.Write, Interval.dtConfigInfo.SaveForUploadFlag.Write, Interval.dtConfigInfo.SaveAsPreviousFlag.Write, "");
                var dtelConfignocopy = new Interval.dtConfigInfo(Interval.dtConfigInfo.SaveDtreeFlag.Write, Interval.dtConfigInfo.SaveForUploadFlag.Write, Interval.dtConfigInfo.SaveAsPreviousFlag.noWrite, "");
                // System information is passed as six empty strings here, unlike CreateInterval,
                // which can fill it.
                var dtelSys = new Interval.dtSysInfo("", "", "", "", "", "");

                // The unchecked cast stores the raw value -1 in these enum fields whether or not
                // the enum names such a member. The same is done for both configurations here and
                // in CreateInterval.
                dtelConfig.SaveDatForUpload = unchecked((Interval.dtConfigInfo.SaveDatForUploadFlag)(-1));
                dtelConfig.RequestPeerRept = unchecked((Interval.dtConfigInfo.RequestPeerReptFlag)(-1));
                dtelConfignocopy.SaveDatForUpload = unchecked((Interval.dtConfigInfo.SaveDatForUploadFlag)(-1));
                dtelConfignocopy.RequestPeerRept = unchecked((Interval.dtConfigInfo.RequestPeerReptFlag)(-1));
                var now = _currentDateTime;
                var end = now;
                var start = now.AddDays(-interval);
                // The newer window is constructed before the older one, and both point at the same
                // data folder.
                _intervalsecond = new Interval(VCPathManager.IntelDataFolderPath, start, end, dtelConfignocopy, dtelSys);
                // end and start are reused so that the older window ends exactly where the newer
                // one begins.
                end = now.AddDays(-interval);
                start = now.AddDays(-interval * 2);
                _intervalfirst = new Interval(VCPathManager.IntelDataFolderPath, start, end, dtelConfig, dtelSys);

                // Cleanup runs after both windows exist. DeleteMultipleFiles ignores errors, while
                // the recursive Directory.Delete below can throw and make the method return false.
                DeleteMultipleFiles(VCPathManager.IntelDataFolderPath, "*.xml");
                if (Directory.Exists(VCPathManager.IntelDataFolderPath + "\\UpldReports"))
                {
                    Directory.Delete(VCPathManager.IntelDataFolderPath + "\\UpldReports", true);
                }
                result = true;
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Fills _xmlReport in a fixed order: network, disk and CPU comparison rows, then the busy,
        /// most-launched and background process lists, boot and shutdown times, startup program
        /// count and crash counts. With constructForMetrics true, each section also logs metrics
        /// entries. The comparison rows and each process section have their own try block, so a
        /// failure there leaves later sections running, and the process sections fall back to a
        /// placeholder node. Returns the same XMLWrapper held in the field, typed as object.
        /// </summary>
        public object ConstructReport(bool constructForMetrics = false)
        {
            // Resource strings start empty, so when the localization service or a lookup is
            // missing, the report shows bare numbers and blank unit labels.
            ILocalizationService localRes = null;
            var minutesRes = string.Empty;
            var secondsRes = string.Empty;
            var unknownRes = string.Empty;
            // This build version string becomes the Area of every weekly metrics entry below.
            var currentVcVersion = VCCommonFunc.Instance.GetBuildVersion();
            try
            {
                localRes = AppCore.ApplicationService.GetInstanceOf<ILocalizationService>();
                var previous = string.Empty;
                var current = string.Empty;
                var change = string.Empty;
                int netConfOld, diskConfOld;
                int netConfNew, diskConfNew;

                // Each bandwidth call returns a value plus a confidence through its out parameter.
                // Fmtrow prints "0" for any side whose confidence is below 1.
                var diskBWOld = _intervalfirst.DeliveredDiskBW(out diskConfOld);
                var netBWOld = _intervalfirst.DeliveredNetBW(out netConfOld);
                // BackgroundLoad is used as a fraction: the CPU row below shows (1 - load) * 100.
                var bgLoad = _intervalfirst.BackgroundLoad;

                var diskBWNew = _intervalsecond.DeliveredDiskBW(out diskConfNew);
                var netBWNew = _intervalsecond.DeliveredNetBW(out netConfNew);
                var bgLoadNew = _intervalsecond.BackgroundLoad;

                //Delivered Net Bandwidth
                Fmtrow(netBWOld * 0.001, netConfOld, netBWNew * 0.001, netConfNew, ref previous, ref current, ref change);

                //Report
                if (constructForMetrics)
                {
                    // The entry is logged twice. First it goes out with resolution 0 under the
                    // plain area. Then the same object is changed into a weekly entry (604800
                    // seconds, 7 days of 86400) with the build version as Area and logged again.
                    // The ticks stay those of the newer window.
                    var metricEntry = new BaseMetricEntry
                    {
                        Area = "VAIOCare",
                        Function = "NetworkBandwidth",
                        AggregationType = AggregationType.Integral,
                        StartTicks = _intervalsecond.intervalstart.Ticks,
                        EndTicks = _intervalsecond.intervalend.Ticks
                    };
                    try
                    {
                        // current comes from Fmtrow, for example "  12.35". The default number
                        // styles accept the leading spaces, and Convert.ToInt32 rounds to the
                        // nearest integer, giving 12. A "0" from a low-confidence side logs 0.
                        metricEntry.Value = double.TryParse(current, out double parsedValue) ? Convert.ToInt32(parsedValue) : 0;
                        metricEntry.ResolutionInSeconds = 0;
                        MetricsController.LogItem(metricEntry);

                        //Adding week entry
                        metricEntry.NewApplicationID = "VAIO Care D";
                        metricEntry.Area = currentVcVersion;
                        metricEntry.Function = "VAIOCare";
                        metricEntry.Action = "NetworkBandwidth";
                        metricEntry.ResolutionInSeconds = 604800;
                        MetricsController.LogItem(metricEntry);
                    }
                    catch (Exception)
                    {
                    }
                }
                // Network figures were scaled by 0.001 before formatting and get the kilobyte
                // resource label. Disk figures below use 0.000001 and the megabyte label.
                var netBandwidthRes = string.Empty;
                var kbytesRes = string.Empty;
                if (localRes != null)
                {
                    netBandwidthRes = localRes.GetLocalizedResource<string>(OneClickCareBLRes, "05.00_Tiles_6_networkband");
                    kbytesRes = localRes.GetLocalizedResource<string>(OneClickCareBLRes, "05.00_Tiles_KB");
                }
                // Writes a "check" row holding the previous and current values with units, the
                // percent change from Fmtrow, and the sort index string "230".
                AddTaskEntry("NetworkBandwidth", netBandwidthRes, previous.Trim() + " " + kbytesRes, current.Trim() + " " + kbytesRes, change.Trim(), "230");

                //Delivered Disk Bandwidth
                Fmtrow(diskBWOld * 0.000001, diskConfOld, diskBWNew * 0.000001, diskConfNew, ref previous, ref current, ref change);
                if (constructForMetrics)
                {
                    // Disk gets a plain three-part log item with the trimmed current value, then
                    // only the weekly entry. Unlike network and CPU, there is no separate
                    // resolution-0 entry.
                    MetricsController.LogItem("VAIOCare", "DiskBandwidth", current.Trim());
                    var diskMtrc = new BaseMetricEntry
                    {
                        Area = currentVcVersion,
                        Function = "VAIOCare",
                        Action = "DiskBandwidth",
                        AggregationType = AggregationType.Integral,
                        StartTicks = _intervalsecond.intervalstart.Ticks,
                        EndTicks = _intervalsecond.intervalend.Ticks,
                        ResolutionInSeconds = 604800
                    };
                    try
                    {
                        // Same parse as the network value: a non-numeric string logs 0, and a
                        // value outside Int32 range throws in Convert.ToInt32 and skips only this
                        // metric.
                        diskMtrc.Value = double.TryParse(current, out double parsedValue) ? Convert.ToInt32(parsedValue) : 0;
                        diskMtrc.NewApplicationID = "VAIO Care D";
                        MetricsController.LogItem(diskMtrc);
                    }
                    catch (Exception)
                    {
                    }
                }
                var diskBandwidthRes = string.Empty;
                var mbytesRes = string.Empty;
                if (localRes != null)
                {
                    diskBandwidthRes = localRes.GetLocalizedResource<string>(OneClickCareBLRes, "05.00_Tiles_6_diskband");
                    mbytesRes = localRes.GetLocalizedResource<string>(OneClickCareBLRes, "05.00_Tiles_MB");
                }
                AddTaskEntry("DiskBandwidth", diskBandwidthRes, previous.Trim() + " " + mbytesRes, current.Trim() + " " + mbytesRes, change.Trim(), "240");

                //Delivered CPU Cycles
                Fmtrow((1 - bgLoad) * 100.0, 3, (1 - bgLoadNew) * 100.0, 3, ref previous, ref current, ref change);
                // The CPU row passes a fixed confidence of 3 on both sides, so it is never blanked
                // to "0". With load 0.25 before and 0.40 now, it shows 75.00% and 60.00% with a
                // change of -20.
                if (constructForMetrics)
                {
                    var cpuMtrc = new BaseMetricEntry
                    {
                        Area = "VAIOCare",
                        Function = "CPUAvailable",
                        AggregationType = AggregationType.Integral,
                        StartTicks = _intervalsecond.intervalstart.Ticks,
                        EndTicks = _intervalsecond.intervalend.Ticks
                    };
                    try
                    {
                        cpuMtrc.Value = double.TryParse(current, out double parsedValue) ? Convert.ToInt32(parsedValue) : 0;
                        cpuMtrc.ResolutionInSeconds = 0;
                        MetricsController.LogItem(cpuMtrc);

                        //Adding week entry
                        cpuMtrc.NewApplicationID = "VAIO Care D";
                        cpuMtrc.Area = currentVcVersion;
                        cpuMtrc.Function = "VAIOCare";
                        cpuMtrc.Action = "CPUAvailable";
                        cpuMtrc.ResolutionInSeconds = 604800;
                        MetricsController.LogItem(cpuMtrc);
                    }
                    catch (Exception)
                    {
                    }
                }
                var cpuAvailableRes = string.Empty;
                if (localRes != null)
                {
                    cpuAvailableRes = localRes.GetLocalizedResource<string>(OneClickCareBLRes, "05.00_Tiles_6_cpuavailable");
                }

                // Percent signs are appended directly, with no localized unit.
                AddTaskEntry("CPUAvailable", cpuAvailableRes, previous.Trim() + "%", current.Trim() + "%", change.Trim(), "250");
            }
            catch
            {
            }
            // From here on, each process section catches its own failures, so one broken query
            // does not remove the sections after it.
            try
            {
                // Looked up before the busy process list so that its catch can still label the
                // placeholder; it stays empty without a localization service or when this lookup
                // throws.
                unknownRes = localRes == null ? string.Empty : localRes.GetLocalizedResource<string>(OneClickCareBLRes, "05.21_Report_18c");
                //Most Intense Processes
                WriteProcessList(_intervalsecond.AllIntenseProcesses(), "busyproc", constructForMetrics);
            }
            catch
            {
                // Placeholder written when building the list throws: a single busyproc node with
                // its help topic, the unknown label as Name and sort index "270".
                AddBasicEntry("busyproc", "MostCPUIntensivePrograms", unknownRes, "270");
            }

            try
            {
                //Most Frequently Used Applications
                var dictInvocation = new Dictionary<string, int>();
                // Holds the chosen display name of each process in turn. Processes with neither a
                // module name nor a description are skipped.
                var name = string.Empty;
                // The report entries come from WriteMostLaunchProcess, which names processes by
                // description first. The metrics loop below enumerates IntenseProcesses again and
                // names them by module name first, so the two can differ for the same process.
                WriteMostLaunchProcess(_intervalsecond.IntenseProcesses());

                if (constructForMetrics)
                {
                    // Every process with a main module gets a per-process item of name, invocation
                    // count and runtime rounded to whole minutes. Only the first occurrence of
                    // each name enters the ranking dictionary.
                    foreach (var s in _intervalsecond.IntenseProcesses())
                    {
                        if (s.MainModule != null)
                            MetricsController.LogItem("VAIOCare", "FrequentlyUsedApps", s.MainModule.Name,
                                s.nInvocations.ToString(),
                                Math.Round(s.Runtime.TotalMinutes).ToString());

                        if (s.MainModule != null && !string.IsNullOrEmpty(s.MainModule.Name))
                        {
                            name = s.MainModule.Name;
                        }
                        else if (!string.IsNullOrEmpty(s.ProcessDescription))
                        {
                            name = s.ProcessDescription;
                        }
                        else
                            continue;

                        if (!dictInvocation.ContainsKey(name))
                        {
                            dictInvocation.Add(name, Convert.ToInt32(s.nInvocations));

                        }
                    }
                    // Ranks names by invocation count, highest first, and logs at most the top
                    // six; ties can come out in any order.
                    var sortedData = SortDictionary(dictInvocation);

                    var counter = 0;
                    foreach (var data in sortedData)
                    {
                        if (counter >= 6)
                            break;
                        MetricsController.LogItem(ApplicationIDEnum.Default, currentVcVersion, "VAIOCare", "FrequentlyUsedApps", data.Key);
                        counter++;
                    }
                }
            }
            catch
            {
                // Placeholder mostInv node with sort index "260", written when this section
                // throws.
                AddBasicEntry("mostInv", "MostFrequentlyUsedApplications", unknownRes, "260");
            }

            //Most Intensive Background Processes

            try
            {
                // BackgroundProcesses feeds the same WriteProcessList logic as the busy list,
                // under the section name mostBusyBack.
                var bp = _intervalsecond.BackgroundProcesses();
                WriteProcessList(bp, "mostBusyBack", constructForMetrics);
            }
            catch (Exception)
            {
                // Placeholder with sort index "280", written if listing background processes
                // throws.
                AddBasicEntry("mostBusyBack", "MostIntensiveBackgroundPrograms", unknownRes, "280");
            }
            // FirstBoot marks the reference boot for the initial startup and shutdown figures. On
            // the first run it is absent, so the current time is stored as year/month/day
            // hour:minute:second with two-digit fields and used at once.
            string firstBooted = VCCommonFunc.GetRegistryValue("FirstBoot");

            if (String.IsNullOrEmpty(firstBooted))
            {
                var now = _currentDateTime;
                var lastBoot = string.Format("{0}/{1:D2}/{2:D2} {3:D2}:{4:D2}:{5:D2}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                VCCommonFunc.SetRegistryValue("FirstBoot", lastBoot);
                firstBooted = lastBoot;
            }
            // Stays default when FirstBoot cannot be parsed. The shutdown section tests for that
            // value and then skips its one-day window.
            DateTime end = default(DateTime);
            //StartupTime summarization
            var startupboottimecutoffcount = 0;
            // The cutoff counters receive, through ref, how many events GetAvgTime or
            // GetAvgTimeAll dropped for exceeding 600000 ms. Those methods reset them to 0 only
            // after a successful query, so otherwise the counters keep their prior values.
            var initialstartupboottimecutoffcount = 0;
            // Initial startup time is the average over the day before FirstBoot. Event dates are
            // cut to midnight, so with FirstBoot at day 10 14:00 the window runs from day 9 14:00
            // to day 10 14:00. An event on day 10 counts, and one on day 9 does not.
            TimeSpan avgTimeForMetrics;
            try
            {
                minutesRes = localRes == null ? string.Empty : localRes.GetLocalizedResource<string>(OneClickCareBLRes, "5.25_intelMonitor_minute");
                secondsRes = localRes == null ? string.Empty : localRes.GetLocalizedResource<string>(OneClickCareBLRes, "5.25_intelMonitor_second");
                end = Convert.ToDateTime(firstBooted, _culture);
                avgTimeForMetrics = GetAvgTime(end.AddDays(-1), end, DiagnosticType.Startup, ref startupboottimecutoffcount);
                // TotalSeconds prints "0" only for a zero span, which GetAvgTime returns when the
                // query fails or no usable event falls in the window.
                if (avgTimeForMetrics.TotalSeconds.ToString() == "0") // When last boot happened just a minute or so before last Intel Monitor Collection.
                             {
                    avgTimeForMetrics = GetAvgTimeAll(DiagnosticType.Startup, ref startupboottimecutoffcount); // get average from all collections thus far.)
                }
            }
            catch
            {
                // Reached when a resource lookup throws or FirstBoot does not parse, so end is
                // still default afterwards.
                avgTimeForMetrics = GetAvgTimeAll(DiagnosticType.Startup, ref startupboottimecutoffcount); // get average from all collections thus far.)
            }

            // The 30-day average ending now is what the report shows as the current startup time.
            var avgTime = GetAvgTime(_currentDateTime.AddDays(-30), _currentDateTime, DiagnosticType.Startup, ref initialstartupboottimecutoffcount);
            var entry = AddBasicEntry("BootTime", "WindowsStartupTime", null, "180");
            // Minutes and Seconds are TimeSpan components, not totals: 95000 ms shows as 1 minute
            // 35 seconds, and any whole hours are not shown.
            entry.AddAttribute("time", avgTime.Minutes + " " + minutesRes + " " + avgTime.Seconds + " " + secondsRes);
            entry.AddAttribute("first", avgTimeForMetrics.Minutes + " " + minutesRes + " " + avgTimeForMetrics.Seconds + " " + secondsRes);
            if (constructForMetrics)
            {
                // Plain items log total seconds and both cutoff counts. startupboottimecutoffcount
                // holds the initial figure's count and initialstartupboottimecutoffcount holds the
                // 30-day one, matching the keys they are logged under.
                MetricsController.LogItem("VAIOCare", "InitialStartupTime", avgTimeForMetrics.TotalSeconds.ToString());
                MetricsController.LogItem("VAIOCare", "InitialStartupTimeCutoff", startupboottimecutoffcount.ToString());
                MetricsController.LogItem("VAIOCare", "StartupTimeCutoff", initialstartupboottimecutoffcount.ToString());
                // The cast truncates before bucketing: 10.9 s becomes 10 and lands in "<=10secs",
                // 30 lands in "10secs-30secs", and 61 lands in ">60secs".
                var initialStartupValue = (int)avgTimeForMetrics.TotalSeconds;
                var initstartupresult = string.Empty;
                if (initialStartupValue <= 10)
                {
                    initstartupresult = "<=10secs";
                }
                else if (initialStartupValue <= 30)
                {
                    initstartupresult = "10secs-30secs";
                }
                else if (initialStartupValue <= 60)
                {
                    initstartupresult = "30secs-60secs";
                }
                else
                {
                    initstartupresult = ">60secs";
                }
                MetricsController.LogItem(ApplicationIDEnum.Default, currentVcVersion, "VAIOCare", "InitialStartupTime",
                                    initstartupresult);

                // Cutoff counts go out as Total-aggregated weekly entries, told apart by the
                // Result field.
                var startupCutoffCountEntry = new BaseMetricEntry
                {
                    NewApplicationID = "VAIO Care D",
                    Area = currentVcVersion,
                    Function = "VAIOCare",
                    Action = "InvalidDataCutoffCount",
                    Result = "InitialStartupTimeCutoff",
                    AggregationType = AggregationType.Total,
                    Value = startupboottimecutoffcount,
                    StartTicks = _intervalsecond.intervalstart.Ticks,
                    EndTicks = _intervalsecond.intervalend.Ticks,
                    ResolutionInSeconds = 604800
                };
                MetricsController.LogItem(startupCutoffCountEntry);

                var timecutoffcountEntry = new BaseMetricEntry
                {
                    NewApplicationID = "VAIO Care D",
                    Area = currentVcVersion,
                    Function = "VAIOCare",
                    Action = "InvalidDataCutoffCount",
                    Result = "StartupTimeCutoff",
                    AggregationType = AggregationType.Total,
                    Value = initialstartupboottimecutoffcount,
                    StartTicks = _intervalsecond.intervalstart.Ticks,
                    EndTicks = _intervalsecond.intervalend.Ticks,
                    ResolutionInSeconds = 604800
                };
                MetricsController.LogItem(timecutoffcountEntry);

                // Same two-step pattern as the bandwidth metrics. A resolution-0 entry carries the
                // 30-day average in whole seconds, then the same object is turned into the weekly
                // entry.
                var startupTimeMtrc = new BaseMetricEntry
                {
                    Area = "VAIOCare",
                    Function = "StartupTime",
                    Value = Convert.ToInt32(avgTime.TotalSeconds),
                    AggregationType = AggregationType.Integral,
                    StartTicks = _intervalsecond.intervalstart.Ticks,
                    EndTicks = _intervalsecond.intervalend.Ticks,
                    ResolutionInSeconds = 0
                };

                MetricsController.LogItem(startupTimeMtrc);
                startupTimeMtrc.NewApplicationID = "VAIO Care D";
                startupTimeMtrc.Area = currentVcVersion;
                startupTimeMtrc.Function = "VAIOCare";
                startupTimeMtrc.Action = "StartupTime";
                startupTimeMtrc.ResolutionInSeconds = 604800;
                MetricsController.LogItem(startupTimeMtrc);
            }
            // Compares the 30-day average with the initial one. A difference under 30 s, including
            // any negative difference, gives "0"; 30 to under 90 gives "1"; 90 or more gives "2".
            // For 75 s against 20 s the difference is 55 s, so the result is "1".
            var startupdif = avgTime.Subtract(avgTimeForMetrics);
            if (startupdif.TotalSeconds < 30)
            {
                entry.AddAttribute("result", "0");
            }
            else if (startupdif.TotalSeconds >= 30 && startupdif.TotalSeconds < 90)
            {
                entry.AddAttribute("result", "1");
            }
            else if (startupdif.TotalSeconds >= 90)
            {
                entry.AddAttribute("result", "2");
            }
            // The counters are reassigned for the shutdown pass: shutdownboottimecutoffcount
            // starts from the 30-day startup count, and initialstartupboottimecutoffcount starts
            // from the initial startup count. A successful shutdown query resets each to its own
            // count; otherwise the startup counts are what gets logged below.
            var shutdownboottimecutoffcount = initialstartupboottimecutoffcount;
            initialstartupboottimecutoffcount = startupboottimecutoffcount;
            //ShutdownTime summarization
            var avgTimeShutdown = GetAvgTime(_currentDateTime.AddDays(-30), _currentDateTime, DiagnosticType.Shutdown, ref shutdownboottimecutoffcount);
            // Without a parsed FirstBoot, the initial shutdown time is zero, which then falls
            // through to the all-events average below.
            var avgTimeShutdownForMetrics = end == default(DateTime) ? TimeSpan.Zero : GetAvgTime(end.AddDays(-1), end, DiagnosticType.Shutdown, ref initialstartupboottimecutoffcount);
            if (avgTimeShutdownForMetrics.TotalSeconds.ToString() == "0") // When last boot happened just a minute or so before last Intel Monitor Collection.
                             {
                avgTimeShutdownForMetrics = GetAvgTimeAll(DiagnosticType.Shutdown, ref initialstartupboottimecutoffcount); // get average from all collections thus far.)
            }
                 
            // The shutdown node reuses the entry variable; the startup node is already attached to
            // the report.
            entry = AddBasicEntry("ShutdownTime", "WindowsShutdownTime", null, "190");
            entry.AddAttribute("time", avgTimeShutdown.Minutes + " " + minutesRes + " " + avgTimeShutdown.Seconds + " " + secondsRes);
            entry.AddAttribute("first", avgTimeShutdownForMetrics.Minutes + " " + minutesRes + " " + avgTimeShutdownForMetrics.Seconds + " " + secondsRes);
            if (constructForMetrics)
            {
                // Shutdown metrics mirror the startup ones, with the same truncating buckets,
                // cutoff entries and two-step weekly entry.
                MetricsController.LogItem("VAIOCare", "InitialShutdownTime", avgTimeShutdownForMetrics.TotalSeconds.ToString());
                MetricsController.LogItem("VAIOCare", "InitialShutdownTimeCutoff", initialstartupboottimecutoffcount.ToString());
                MetricsController.LogItem("VAIOCare", "ShutdownTimeCutoff", shutdownboottimecutoffcount.ToString());
                var initialShutdownValue = (int)avgTimeShutdownForMetrics.TotalSeconds;
                var initshutdownresult = string.Empty;
                if (initialShutdownValue <= 10)
                {
                    initshutdownresult = "<=10secs";
                }
                else if (initialShutdownValue <= 30)
                {
                    initshutdownresult = "10secs-30secs";
                }
                else if (initialShutdownValue <= 60)
                {
                    initshutdownresult = "30secs-60secs";
                }
                else
                {
                    initshutdownresult = ">60secs";
                }
                MetricsController.LogItem(ApplicationIDEnum.Default, currentVcVersion, "VAIOCare", "InitialShutdownTime",
                    initshutdownresult);

                var initialShutdownBootTimeCutoffCountEntry = new BaseMetricEntry()
                {
                    NewApplicationID = "VAIO Care D",
                    Area = currentVcVersion,
                    Function = "VAIOCare",
                    Action = "InvalidDataCutoffCount",
                    Result = "InitialShutdownTimeCutoff",
                    AggregationType = AggregationType.Total,
                    Value = initialstartupboottimecutoffcount,
                    StartTicks = _intervalsecond.intervalstart.Ticks,
                    EndTicks = _intervalsecond.intervalend.Ticks,
                    ResolutionInSeconds = 604800
                };
               MetricsController.LogItem(initialShutdownBootTimeCutoffCountEntry);

                var shutdownBootTimeCutoffCountEntry = new BaseMetricEntry()
                {
                    NewApplicationID = "VAIO Care D",
                    Area = currentVcVersion,
                    Function = "VAIOCare",
                    Action = "InvalidDataCutoffCount",
                    Result = "ShutdownTimeCutoff",
                    AggregationType = AggregationType.Total,
                    Value = shutdownboottimecutoffcount,
                    StartTicks = _intervalsecond.intervalstart.Ticks,
                    EndTicks = _intervalsecond.intervalend.Ticks,
                    ResolutionInSeconds = 604800
                };
                MetricsController.LogItem(shutdownBootTimeCutoffCountEntry);

                var shutdownTimeMtrc = new BaseMetricEntry()
                {
                    Area = "VAIOCare",
                    Function = "ShutdownTime",
                    Value = Convert.ToInt32(avgTimeShutdown.TotalSeconds),
                    AggregationType = AggregationType.Integral,
                    StartTicks = _intervalsecond.intervalstart.Ticks,
                    EndTicks = _intervalsecond.intervalend.Ticks,
                    ResolutionInSeconds = 0
                };

                MetricsController.LogItem(shutdownTimeMtrc);
                shutdownTimeMtrc.NewApplicationID = "VAIO Care D";
                shutdownTimeMtrc.Area = currentVcVersion;
                shutdownTimeMtrc.Function = "VAIOCare";
                shutdownTimeMtrc.Action = "ShutdownTime";
                shutdownTimeMtrc.ResolutionInSeconds = 604800;
                MetricsController.LogItem(shutdownTimeMtrc);
            }
            // Same thresholds as the startup result, applied to how much longer the 30-day
            // shutdown average is than the initial one.
            var shutdowndif = avgTimeShutdown.Subtract(avgTimeShutdownForMetrics);
            if (shutdowndif.TotalSeconds < 30)
            {
                entry.AddAttribute("result", "0");
            }
            else if (shutdowndif.TotalSeconds >= 30 && shutdowndif.TotalSeconds < 90)
            {
                entry.AddAttribute("result", "1");
            }
            else if (shutdowndif.TotalSeconds >= 90)
            {
                entry.AddAttribute("result", "2");
            }

            // StartupProgramCount queries WMI outside any try block, so an exception there leaves
            // ConstructReport without the remaining entries.
            entry = AddBasicEntry("TotalStartupApp", "TotalStartupApplications", null, "200");
            entry.AddAttribute("apps", StartupProgramCount().ToString());

            // crashDiff is Recent minus Previous and can be negative: 4 recent and 6 previous give
            // "-2". SortIndex is added after crashNow because this AddBasicEntry call passes no
            // sort index.
            var countInfo = GetCrashListCount();
            entry = AddBasicEntry("TotalCrashApp", "ApplicationFailures");
            entry.AddAttribute("crashNow", countInfo.Recent.ToString());
            entry.AddAttribute("SortIndex", "290");
            entry.AddAttribute("crashBefore", countInfo.Previous.ToString());
            entry.AddAttribute("crashDiff", (countInfo.Recent - countInfo.Previous).ToString());

            // Counts System error 1003 events from the last 30 days, or minidump files from that
            // period when there are none.
            var totalcount = GetWindowsCrashListCount();
            entry = AddBasicEntry("TotalWindowCrash", "WindowsFailures", null, "300");
            entry.AddAttribute("crashNow", totalcount.ToString());

            if (constructForMetrics)
            {
                MetricsController.LogItem("VAIOCare", "WindowsFailure", totalcount.ToString());
                var mtrc = new BaseMetricEntry()
                {
                    NewApplicationID = "VAIO Care D",
                    Area = currentVcVersion,
                    Function = "VAIOCare",
                    Action = "WindowsFailure",
                    AggregationType = AggregationType.Total,
                    StartTicks = _intervalsecond.intervalstart.Ticks,
                    EndTicks = _intervalsecond.intervalend.Ticks,
                    Value = totalcount,
                    ResolutionInSeconds = 604800

                };
                MetricsController.LogItem(mtrc);
            }
            // Returns the field itself, so callers see any later appends made to it.
            return _xmlReport;
        }
        /// <summary>
        /// Names the output after the count of existing .enc files, so with three present it writes
        /// performance.003.zip and performance.003.enc. It builds a writing interval over the last
        /// days days. When UpldReports then holds files, it runs the collectors, zips the folder,
        /// moves it to UpldReportsLastWeek and encrypts the zip. Exceptions are rethrown to the
        /// caller.
        /// </summary>
        public void PackageIntelData(int days)
        {
            var upldReportsDir = string.Format("{0}\\UpldReports", VCPathManager.IntelDataFolderPath);
            var intelFolder = new DirectoryInfo(VCPathManager.IntelDataFolderPath);
            // A missing data folder counts as zero files.
            var fileCount = intelFolder.Exists ? intelFolder.GetFiles("*.enc").Length : 0;
            var encZipFileName = string.Format("performance.{0:000}.enc", fileCount); // if file name is changed, modify "performance\\.\\d{3}\\.enc" in GetCollectFiles.
            var zipFileName = encZipFileName.Replace(".enc", ".zip");
            try
            {
                var now = _currentDateTime;
                var start = now.AddDays(-days);
                var end = now;

                // The returned interval is not kept; what matters is the state of UpldReports
                // afterwards, which the next line inspects. CreateInterval also deletes xml, plist
                // and tdt files from the data folder.
                CreateInterval(start, end, true);

                // With no UpldReports folder the list is empty and nothing is packaged.
                var uplFiles = Directory.Exists(upldReportsDir) ? Directory.GetFiles(upldReportsDir, "*.*") : new string[0];

                if (uplFiles.Length > 0)
                {
                    var plistData = new CollectIntelFileData();

                    // Collectors run before compression, in this fixed order, while the
                    // UpldReports folder is still in place.
                    plistData.CollectInfoFromBATT();
                    plistData.CollectInfoFromTHERM();
                    plistData.CollectInfoFromSCP();
                    plistData.CollectInfoFromPlist();

                    var plistDataByVI = new CollectIntelFilesDataByVI();
                    plistDataByVI.CollectInfoFromPlist();
                    plistDataByVI.CollectInfoFromTdt("SCP");
                    plistDataByVI.CollectInfoFromTdt("WIFI");
                    plistDataByVI.CollectInfoFromTdt("THERM");
                    plistDataByVI.CollectInfoFromTdt("FGND");
                    plistDataByVI.CollectInfoFromTdt("BATT");
                    var gzip = new GZip();
                    // Compresses the top-level files of UpldReports into zipFileName inside the
                    // data folder; result carries an error flag and a file count that are checked
                    // below.
                    var result = gzip.Compress(upldReportsDir, "*.*", SearchOption.TopDirectoryOnly, VCPathManager.IntelDataFolderPath, zipFileName, true);

                    // Only one previous week is kept: an existing UpldReportsLastWeek folder is
                    // deleted before the move.
                    var lastWeekFolder = VCPathManager.IntelDataFolderPath + "\\UpldReportsLastWeek";
                    if (Directory.Exists(lastWeekFolder))
                    {
                        Directory.Delete(lastWeekFolder, true);
                    }

                    // The move happens whatever the compression result, so the upload folder is
                    // gone before encryption is attempted.
                    Directory.Move(upldReportsDir, lastWeekFolder);

                    var zpFile = string.Format("{0}\\{1}", VCPathManager.IntelDataFolderPath, zipFileName);
                    var encZpFile = string.Format("{0}\\{1}", VCPathManager.IntelDataFolderPath, encZipFileName);

                    // Encryption needs a successful compression of more than one file. Otherwise
                    // the zip, if any, stays on disk and no .enc file is written.
                    if (!result.ErrorValue && result.FileCountValue > 1 && File.Exists(zpFile))
                    {
                        var rjAlgorithm = Aes.CreateAESEncryptionObject();

                        // read Zip file as Binary
                        var readBytes = File.ReadAllBytes(zpFile);
                        // Each byte becomes the char with the same code (0 to 255), so the string
                        // has one char per byte and Encrypt receives the whole archive as text.
                        var buffer = new StringBuilder(readBytes.Length);

                        foreach (byte b in readBytes)
                        {
                            buffer.Append((char)b);
                        }

                        // convert Binary data to AES
                        File.WriteAllText(encZpFile, rjAlgorithm.Encrypt(buffer.ToString()));

                        // delete binary data
                        File.Delete(zpFile);
                    }
                }
            }
            catch
            {
                // Rethrowing with throw; keeps the original stack trace for the caller.
                throw;
            }
        }
        /// <summary>
        /// Public wrapper so CreateWeeklyMetricsReport and outside callers can log the past week's
        /// crash bucket ids.
        /// </summary>
        public void AddUnResolvedBIdsToMetrics()
        {
            AddBucketIdToMetricsFile();
        }
        /// <param name="isEnableIntel">Indicates whether Intel collection has been enabled</param>
        public void Summarize(bool isEnableIntel)
        {
            // Does nothing unless collection is enabled. On the first call it only stores the
            // current time as summarizeDate. Once seven days have passed since that date, it stops
            // the collector if running, summarizes from the stored date to now, stores the new
            // date, deletes .dat and .xml files, and restarts the collector only if this call
            // stopped it. On any exception the collector is restarted and the date reset to now.
            if (isEnableIntel)
            {
                var isStop = false;
                try
                {
                    var reg = VCCommonFunc.GetRegistryValue("summarizeDate");
                    if (String.IsNullOrEmpty(reg))
                    {
                        var now = _currentDateTime;
                        var datetime = string.Format(_culture, "{0}/{1:D2}/{2:D2} {3:D2}:{4:D2}:{5:D2}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                        VCCommonFunc.SetRegistryValue("summarizeDate", datetime);
                    }
                    else
                    {
                        // With summarizeDate at day 1 10:00, sdate is day 8 10:00, so a run at day
                        // 8 10:00 or later summarizes and an earlier run does nothing.
                        var sdate = Convert.ToDateTime(reg, _culture).AddDays(7);
                        if (sdate <= _currentDateTime)
                        {
                            // global:: is needed because inside this class the bare name
                            // IntelMonitor resolves to this class, not to the IntelMonitor
                            // namespace whose IntelMonitor type exposes these static collector
                            // calls.
                            if (global::IntelMonitor.IntelMonitor.IsCollectorRunning())
                            {
                                isStop = true;
                                global::IntelMonitor.IntelMonitor.ToggleCollector(false);
                            }
                            // A non-writing interval from the stored date to now is what
                            // saveInterval summarizes into the data folder.
                            var interval = CreateInterval(Convert.ToDateTime(reg, _culture), _currentDateTime, false);
                            Analyzer.Summarize.saveInterval(interval, VCPathManager.IntelDataFolderPath, true);
                            var now = _currentDateTime;
                            var datetime = string.Format(_culture, "{0}/{1:D2}/{2:D2} {3:D2}:{4:D2}:{5:D2}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                            VCCommonFunc.SetRegistryValue("summarizeDate", datetime);
                            try
                            {
                                // Deletion errors are swallowed so that the collector restart
                                // below still happens.
                                DeleteMultipleFiles(VCPathManager.IntelDataFolderPath, "*.dat");
                                DeleteMultipleFiles(VCPathManager.IntelDataFolderPath, "*.xml");
                            }
                            catch
                            {
                            }
                            if (isStop)
                                global::IntelMonitor.IntelMonitor.ToggleCollector(true);

                        }
                    }
                }
                catch
                {
                    if (isStop)
                        global::IntelMonitor.IntelMonitor.ToggleCollector(true);
                    // Resetting the date on failure delays the next attempt by seven days instead
                    // of retrying on every call.
                    var now = _currentDateTime;
                    var datetime = string.Format(_culture, "{0}/{1:D2}/{2:D2} {3:D2}:{4:D2}:{5:D2}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                    VCCommonFunc.SetRegistryValue("summarizeDate", datetime);
                }
            }

        }
        #endregion
        #region Private Method

        /// <summary>
        /// Crash counts for two adjacent 30-day periods, as filled by GetCrashListCount: Recent
        /// covers the last 30 days and Previous the 30 days before that.
        /// </summary>
        private struct CrashCounts3060
        {
            public int Recent;
            public int Previous;
        }
        /// <summary>
        /// Reads the System error 1003 events and counts those whose SystemTime date falls within
        /// the last 30 days. Events for which FirstChild2 or GetChild2(5) returns false are
        /// skipped, as are unparsable times. When none are counted, it falls back to files in the
        /// minidump folder on the system drive created in the same window. Any failure returns the
        /// count reached so far.
        /// </summary>
        private int GetWindowsCrashListCount()
        {
            var end = _currentDateTime;
            var start = end.AddDays(-30);
            var count = 0;
            try
            {
                var xmlEvtDoc = SubmitQuery(QueryType.System1003);
                if (xmlEvtDoc == null)
                    return 0;
                var count1003 = xmlEvtDoc.NumChildren;
                for (var i = 0; i < count1003; i++)
                {
                    var evtNode = xmlEvtDoc.GetChild(i);
                    if (!evtNode.FirstChild2())
                        continue;
                    if (!evtNode.GetChild2(5))
                        continue;
                    try
                    {
                        DateTime? systemTime = ConvertToDate(evtNode.GetAttrValue("SystemTime"));
                        // Times are compared as dates at midnight, so an event on the day the
                        // window starts counts only when start itself falls exactly at midnight.
                        if (systemTime.HasValue && start <= systemTime.Value && systemTime.Value <= end)
                            count++;
                    }
                    catch
                    {
                    }
                }

                //If Application crash count is 0, then check for any "minidump" folder created for crashed dump files.
                if (count == 0)
                {
                    var knownPathMgr = AppCore.ApplicationService.GetInstanceOf<KnownPathManager>();
                    var minidumpFolder = string.Format("{0}\\minidump", knownPathMgr.GetKnownPath(KnownPathManager.PathEnum.SystemDrive));
                    var minidumpFolderInfo = new DirectoryInfo(minidumpFolder);
                    var dumpFileInfoArray = minidumpFolderInfo.GetFiles("*.*");
                    // Inclusive window on local creation time. GetFiles throws when the folder
                    // does not exist, and the outer catch then returns 0.
                    count += dumpFileInfoArray.Count(file => start <= file.CreationTime && file.CreationTime <= end);
                }
            }
            catch
            {
            }
            return count;
        }

        /// <summary>
        /// Keeps the first ten characters and parses them as yyyy-MM-dd, so a timestamp such as the
        /// SystemTime attribute becomes that date at midnight, dropping time and zone. Null or a
        /// non-matching prefix yields null.
        /// </summary>
        private DateTime? ConvertToDate(string value)
        {
            DateTime? result = null;
            if (value != null)
            {
                if (value.Length > 10)
                    value = value.Remove(10);
                DateTime date;
                if (DateTime.TryParseExact(value, "yyyy-MM-dd", _culture, DateTimeStyles.None, out date))
                    result = date;
            }
            return result;
        }

        /// <summary>
        /// Splits the last 60 days at middle, which is now minus 30 days, and counts Application
        /// 1001 events from Windows Error Reporting. An event dated on or after middle counts as
        /// Recent; one before it but on or after start counts as Previous. With now at day 31
        /// 15:00, middle is day 1 15:00, and an event on day 1 becomes day 1 00:00, so it counts as
        /// Previous.
        /// </summary>
        private CrashCounts3060 GetCrashListCount()
        {
            var res = new CrashCounts3060 { Previous = 0, Recent = 0 };
            var end = _currentDateTime;
            var middle = end.AddDays(-30);
            var start = middle.AddDays(-30);
            try
            {
                var xmlEvtDoc = SubmitQuery(QueryType.Application1001);
                if (xmlEvtDoc == null)
                    return res;
                for (var evt = xmlEvtDoc.FirstChild(); evt != null; evt = evt.NextSibling())
                {
                    try
                    {
                        // FindChild results are used without null checks; an event missing these
                        // nodes throws and is skipped by the inner catch.
                        var system = evt.FindChild("System");
                        var provider = system.FindChild("Provider");
                        var name = provider.GetAttrValue("Name");
                        if (name != "Windows Error Reporting")
                            continue;
                        var timecreated = system.FindChild("TimeCreated");
                        DateTime? systemTime = ConvertToDate(timecreated.GetAttrValue("SystemTime"));
                        if (systemTime.HasValue && end >= systemTime.Value && middle <= systemTime.Value)
                            ++res.Recent;
                        else if (systemTime.HasValue && start <= systemTime.Value)
                            ++res.Previous;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return res;
        }

        /// <summary>
        /// Copies the pairs and sorts them by value, highest first. List.Sort is not stable, so
        /// equal values may come out in any order.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, int>> SortDictionary(Dictionary<string, int> data)
        {
            var myList = new List<KeyValuePair<string, int>>(data);
            myList.Sort((first, second) => second.Value.CompareTo(first.Value));
            return myList;
        }
        /// <summary>
        /// Same ordering for long values, used for busy times.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, long>> SortDictionary(Dictionary<string, long> data)
        {
            var myList = new List<KeyValuePair<string, long>>(data);
            myList.Sort((first, second) => second.Value.CompareTo(first.Value));
            return myList;
        }
        /// <summary>
        /// Runs the command without a shell or window, with standard output redirected, and an
        /// empty startupPath means the current directory. ReadToEnd blocks until the process closes
        /// its output, so the full text is returned even when waitForWindow is false, as
        /// SubmitQuery passes. A start failure returns an empty string.
        /// </summary>
        private static string LaunchProgram(string command, string cmdLine, string startupPath, bool waitForWindow)
        {
            var result = string.Empty;
            try
            {
                using (var p = new Process())
                {
                    var info = new ProcessStartInfo(command)
                    {
                        WorkingDirectory = string.IsNullOrEmpty(startupPath) ? Directory.GetCurrentDirectory() : startupPath,
                        Arguments = cmdLine,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    p.StartInfo = info;
                    p.Start();
                    if (waitForWindow)
                    {
                        p.WaitForExit();
                    }
                    result = p.StandardOutput.ReadToEnd();
                }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Formats two values to six-wide, two-decimal strings and their relative change as a whole
        /// percent. A side with confidence below 1 prints "0", and then the change is "0" too. With
        /// old 10 and new 12.5, the strings are "  10.00", "  12.50" and "    25". When old is
        /// zero, the new value itself is used as the fraction, so 0 to 3 gives "   300".
        /// </summary>
        private static void Fmtrow(double oldval, int oldconf, double newval, int newconf, ref string oldstr, ref string newstr, ref string pctstr)
        {
            // Only oldstr is checked for null; callers pass the empty strings declared in
            // ConstructReport.
            if (oldstr == null) throw new ArgumentNullException("oldstr");
            oldstr = oldconf < 1 ? "0" : string.Format("{0,6:F2}", oldval);
            newstr = newconf < 1 ? "0" : string.Format("{0,6:F2}", newval);

            if (oldconf < 1 || newconf < 1)
            {
                pctstr = "0";
                return;
            }
            // The Epsilon test treats only zero and values as tiny as double.Epsilon as zero.
            var pct = Math.Abs(oldval - 0.0) > double.Epsilon ? (newval - oldval) / oldval : newval;
            pctstr = string.Format("{0,6:F0}", pct * 100.0);
        }

        /// <summary>
        /// Skips processes on the ignore list, optionally logs a per-process metrics item, and
        /// builds two busy-time tables keyed differently. moduleList names a process by module name
        /// first and description second; list does it the other way round. list gives up to six
        /// report nodes with BusyTime, and moduleList gives up to six metrics items. An empty list
        /// produces one placeholder node.
        /// </summary>
        private void WriteProcessList(IEnumerable<SampleProcess> blist, string sectionName, bool constructForMetrics)
        {
            var unknownRes = string.Empty;
            try
            {
                var localRes = AppCore.ApplicationService.GetInstanceOf<ILocalizationService>();
                if (localRes != null)
                {
                    unknownRes = localRes.GetLocalizedResource<string>(OneClickCareBLRes, "05.21_Report_18c");
                }
            }
            catch
            {
            }

            var list = new Dictionary<string, long>();
            var moduleList = new Dictionary<string, long>();
            var name = string.Empty;
            foreach (var p in blist)
            {
                // Module names are lowercased before the lookup because LoadIgnoreList stores
                // lowercase entries. Processes without a module name are never filtered.
                if (p.MainModule != null && p.MainModule.Name != null && _ignoreList != null && _ignoreList.Contains(p.MainModule.Name.ToLowerInvariant()))
                {
                    continue;
                }

                if (constructForMetrics)
                {
                    if (p.MainModule != null && !string.IsNullOrEmpty(p.MainModule.Name))
                    {
                        MetricsController.LogItem("VAIOCare", sectionName, p.MainModule.Name,
                            p.nInvocations.ToString(),
                            Math.Round(p.Runtime.TotalMinutes).ToString());
                    }
                }

                if (p.MainModule != null && !string.IsNullOrEmpty(p.MainModule.Name))
                {
                    name = p.MainModule.Name;
                }
                else if (string.IsNullOrEmpty(p.ProcessDescription))
                {
                    continue;
                }
                else
                {
                    name = p.ProcessDescription;
                }

                // Only the first process with a given name is kept; later ones with the same name
                // neither add nor replace busy time.
                if (!moduleList.ContainsKey(name))
                {
                    moduleList.Add(name, Convert.ToInt64(p.Busytime));
                }

                if (!string.IsNullOrEmpty(p.ProcessDescription))
                {
                    name = p.ProcessDescription;
                }
                else if (p.MainModule == null || string.IsNullOrEmpty(p.MainModule.Name))
                {
                    continue;
                }
                else
                {
                    name = p.MainModule.Name;
                }

                if (!list.ContainsKey(name))
                {
                    list.Add(name, Convert.ToInt64(p.Busytime));
                }

            }

            // An empty list means no named processes remained after filtering. One node then
            // carries the unknown label and the matching help topic.
            if (list.Count == 0)
            {
                var entry = AddBasicEntry(sectionName, null, unknownRes);
                if (sectionName.Equals("busyproc"))
                {
                    entry.AddAttribute("HelpTopic", "MostCPUIntensivePrograms");
                }
                else if (sectionName.Equals("mostBusyBack"))
                {
                    entry.AddAttribute("HelpTopic", "MostIntensiveBackgroundPrograms");
                }

                return;
            }

            var sortedData = SortDictionary(list);
            var counter = 0;
            foreach (var data in sortedData)
            {
                if (counter >= 6)
                    break;
                // Report nodes hold the display name and busy time of the top six entries by busy
                // time.
                var node = AddBasicEntry(sectionName, null, data.Key);
                if (sectionName.Equals("busyproc"))
                {
                    node.AddAttribute("HelpTopic", "MostCPUIntensivePrograms");
                }
                else if (sectionName.Equals("mostBusyBack"))
                {
                    node.AddAttribute("HelpTopic", "MostIntensiveBackgroundPrograms");
                }

                node.AddAttribute("BusyTime", data.Value.ToString());
                counter++;
            }

            // The metrics ranking uses moduleList, so logged names prefer module names while the
            // report prefers descriptions.
            var sortedModules = SortDictionary(moduleList);
            counter = 0;
            var currentVcVersion = VCCommonFunc.Instance.GetBuildVersion();
            foreach (var data in sortedModules)
            {
                if (counter >= 6)
                    break;
                if (constructForMetrics)
                {
                    if (!string.IsNullOrEmpty(data.Key))
                    {
                        MetricsController.LogItem(ApplicationIDEnum.Default, currentVcVersion, "VAIOCare", sectionName, data.Key);
                    }
                }
                counter++;
            }
        }

        /// <summary>
        /// Adds a child under the report root and an attribute for each non-null argument. The node
        /// is returned so callers can add more attributes.
        /// </summary>
        private XMLWrapper AddBasicEntry(string nodeName, string helpTopic = null, string name = null, string sortIndex = null)
        {
            var node = _xmlReport.NewChild(nodeName, string.Empty);
            if (helpTopic != null)
            {
                node.AddAttribute("HelpTopic", helpTopic);
            }
            if (name != null)
            {
                node.AddAttribute("Name", name);
            }
            if (sortIndex != null)
            {
                node.AddAttribute("SortIndex", sortIndex);
            }
            return node;
        }

        /// <summary>
        /// Comparison rows are "check" nodes with the old, new and change strings in Result1 to
        /// Result3.
        /// </summary>
        private void AddTaskEntry(string name, string task, string oldstr, string newstr, string changestr, string sortIndex)
        {
            var node = _xmlReport.NewChild("check", "");
            node.AddAttribute("HelpTopic", name);
            node.AddAttribute("Task", task);
            node.AddAttribute("Result1", oldstr);
            node.AddAttribute("Result2", newstr);
            node.AddAttribute("Result3", changestr);
            node.AddAttribute("SortIndex", sortIndex);
        }

        /// <summary>
        /// Names processes by description first and module name second, keeps the first invocation
        /// count per name, and writes up to six mostInv nodes ranked by invocations. With no usable
        /// names it writes a single placeholder. Exceptions from enumeration or conversion reach
        /// ConstructReport's catch.
        /// </summary>
        private void WriteMostLaunchProcess(IEnumerable<SampleProcess> blist)
        {
            var unknownRes = string.Empty;
            try
            {
                var localRes = AppCore.ApplicationService.GetInstanceOf<ILocalizationService>();
                if (localRes != null)
                {
                    unknownRes = localRes.GetLocalizedResource<string>(OneClickCareBLRes, "05.21_Report_18c");
                }
            }
            catch
            {
            }

            var list = new Dictionary<string, int>();
            foreach (var p in blist)
            {
                string name;
                if (!string.IsNullOrEmpty(p.ProcessDescription))
                {
                    name = p.ProcessDescription;
                }
                else
                {
                    if (p.MainModule == null || string.IsNullOrEmpty(p.MainModule.Name))
                        continue;
                    name = p.MainModule.Name;
                }

                if (!list.ContainsKey(name))
                {
                    list.Add(name, Convert.ToInt32(p.nInvocations));
                }
            }
            var sortedData = SortDictionary(list);
            var counter = 0;
            if (list.Count == 0)
            {
                AddBasicEntry("mostInv", "MostFrequentlyUsedApplications", unknownRes);
                return;
            }

            foreach (var data in sortedData)
            {
                if (counter >= 6)
                    break;
                var node = AddBasicEntry("mostInv", "MostFrequentlyUsedApplications", data.Key);
                node.AddAttribute("Invocation", data.Value.ToString());
                counter++;
            }
        }

        /// <summary>
        /// Averages one duration field over events dated within start to end inclusive. Startup
        /// uses diagnostic event 100 and child index 5; shutdown uses event 200 and index 3. The
        /// date comes from child index 1. Values above 600000 ms are left out and counted in
        /// totalCutEventLog. With 30000 and 45500 in range plus one 700000, the result is 37750 ms
        /// and the count is 1.
        /// </summary>
        private TimeSpan GetAvgTime(DateTime start, DateTime end, DiagnosticType diagnosticType, ref int totalCutEventLog)
        {
            var res = 0;
            try
            {
                var qType = (diagnosticType == IntelMonitor.DiagnosticType.Startup) ? QueryType.Diagnostic100 : QueryType.Diagnostic200;
                var index = (diagnosticType == IntelMonitor.DiagnosticType.Startup) ? 5 : 3;
                var xmlEvtDoc = SubmitQuery(qType);
                // A failed query returns zero without touching totalCutEventLog.
                if (xmlEvtDoc == null)
                    return TimeSpan.FromMilliseconds(res);
                var cnt = xmlEvtDoc.NumChildren;
                var all = 0;
                var num = 0;
                totalCutEventLog = 0;
                for (var i = 0; i < cnt; i++)
                {
                    var evt = xmlEvtDoc.GetChild(i);
                    // Events for which LastChild2 returns false are skipped; unparsable dates or
                    // values are skipped by the inner catch.
                    if (!evt.LastChild2())
                        continue;
                    try
                    {
                        DateTime? systemTime = ConvertToDate(evt.GetChildContentByIndex(1));
                        if (systemTime.HasValue && start <= systemTime.Value && systemTime.Value <= end)
                        {
                            var strvalue = evt.GetChildContentByIndex(index);
                            // int.Parse throws for empty or non-numeric content, which the inner
                            // catch turns into a skipped event.
                            int value = int.Parse(strvalue);
                            if (value <= 600000)
                            {
                                all += int.Parse(strvalue);
                                num++;
                            }
                            else totalCutEventLog++;

                        }
                    }
                    catch
                    {
                    }
                }
                // Integer division truncates to whole milliseconds; with no usable events the
                // result stays 0.
                if (num != 0)
                    res = all / num;
            }
            catch
            {
            }
            return TimeSpan.FromMilliseconds(res);
        }

        /// <summary>
        /// Same average as GetAvgTime but over every returned event, with no date filter; used when
        /// the windowed average comes out zero.
        /// </summary>
        private TimeSpan GetAvgTimeAll(DiagnosticType diagnosticType, ref int totalCutEventLog)
        {
            var res = 0;
            try
            {
                var qType = (diagnosticType == IntelMonitor.DiagnosticType.Startup) ? QueryType.Diagnostic100 : QueryType.Diagnostic200;
                var index = (diagnosticType == IntelMonitor.DiagnosticType.Startup) ? 5 : 3;
                var xmlEvtDoc = SubmitQuery(qType);
                if (xmlEvtDoc == null)
                    return TimeSpan.FromMilliseconds(res);
                var cnt = xmlEvtDoc.NumChildren;
                var all = 0;
                var num = 0;
                totalCutEventLog = 0;
                for (var i = 0; i < cnt; i++)
                {
                    var evt = xmlEvtDoc.GetChild(i);
                    if (!evt.LastChild2())
                        continue;
                    try
                    {
                        var strvalue = evt.GetChildContentByIndex(index);
                        int value = int.Parse(strvalue);
                        if (value <= 600000)
                        {
                            all += int.Parse(strvalue);
                            num++;
                        }
                        else totalCutEventLog++;
                    }
                    catch
                    {
                    }
                }
                if (num != 0)
                    res = all / num;
            }
            catch
            {
            }
            return TimeSpan.FromMilliseconds(res);
        }
        /// <summary>
        /// Counts instances of the WMI Win32_StartupCommand class. The class and collection are
        /// disposed, and exceptions are not caught here.
        /// </summary>
        private static int StartupProgramCount()
        {
            int count;
            using (var clazz = new ManagementClass("Win32_StartupCommand"))
            {
                using (var collection = clazz.GetInstances())
                {
                    count = collection.Count;
                }
            }
            return count;
        }


        /// <summary>
        /// Rebuilds the list on each call from the children read after GetRoot2, lowercased and
        /// without duplicates. A missing or unloadable file leaves the list empty.
        /// </summary>
        private void LoadIgnoreList()
        {
            _ignoreList = new List<string>();
            var path = VCPathManager.IgnoreListFilePath;

            if (File.Exists(path))
            {
                var loader = new XMLWrapper();
                if (loader.LoadXmlFile(path))
                {
                    loader.GetRoot2();
                    for (var i = 0; i < loader.NumChildren; i++)
                    {
                        if (!_ignoreList.Contains(loader.GetChildContentByIndex(i).ToLowerInvariant()))
                        {
                            _ignoreList.Add(loader.GetChildContentByIndex(i).ToLowerInvariant());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Missing folders are a no-op and all errors are swallowed. DeleteFiles also ignores each
        /// file's own failure, so the remaining files are still tried.
        /// </summary>
        private static void DeleteMultipleFiles(string path, string pattern)
        {
            try
            {
                var source = new DirectoryInfo(path);
                if (source.Exists)
                {
                    var fi = source.GetFiles(pattern);
                    DeleteFiles(fi);
                }
            }
            catch
            {
            }
        }
        private static void DeleteFiles(IEnumerable<FileInfo> fi)
        {
            foreach (FileInfo f in fi)
            {
                try
                {
                    f.Delete();
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// write switches both the dtree and upload flags and gathers machine strings; without it
        /// those strings stay empty. SaveAsPrevious is always noWrite. The FirstBoot registry value
        /// is passed as the last system field. After the interval is built, xml, plist and tdt
        /// files are removed from the data folder.
        /// </summary>
        private Interval CreateInterval(DateTime start, DateTime stop, bool write)
        {
            var hardware = string.Empty;
            var bios = string.Empty;
            var os = string.Empty;
            var spLevel = string.Empty;
            var dtelconfig = new Interval.dtConfigInfo(
                write ? Interval.dtConfigInfo.SaveDtreeFlag.Write : Interval.dtConfigInfo.SaveDtreeFlag.noWrite,
                write ? Interval.dtConfigInfo.SaveForUploadFlag.Write : Interval.dtConfigInfo.SaveForUploadFlag.noWrite,
                Interval.dtConfigInfo.SaveAsPreviousFlag.noWrite, "");
            if (write)
                _vcCommon.GetVAIOInfo(out hardware, out os, out bios, out spLevel);

            dtelconfig.SaveDatForUpload = unchecked((Interval.dtConfigInfo.SaveDatForUploadFlag)(-1));
            dtelconfig.RequestPeerRept = unchecked((Interval.dtConfigInfo.RequestPeerReptFlag)(-1));
            var lastBooted = VCCommonFunc.GetRegistryValue("FirstBoot");
            // The os string is passed in both the second and third positions.
            var dtelsys = new Interval.dtSysInfo(hardware, os, os, spLevel, bios, lastBooted);
            var interval = new Interval(VCPathManager.IntelDataFolderPath, start, stop, dtelconfig, dtelsys);
            DeleteMultipleFiles(VCPathManager.IntelDataFolderPath, "*.xml");
            DeleteMultipleFiles(VCPathManager.IntelDataFolderPath, "*.plist");
            DeleteMultipleFiles(VCPathManager.IntelDataFolderPath, "*.tdt");
            return interval;
        }

        /// <summary>
        /// Looks at Application 1001 events from Windows Error Reporting dated within the last
        /// seven days and logs UnresolvedIssues metrics chosen by the event name in EventData child
        /// 2. APPCRASH and MoAppCrash each log three entries carrying bucket, application and
        /// dependency keys, and BlueScreen logs one with the bucket key. Other names log nothing.
        /// Afterwards the metrics log service, if present, updates its file.
        /// </summary>
        private void AddBucketIdToMetricsFile()
        {
            var end = _currentDateTime;
            var start = end.AddDays(-7);
            try
            {
                var xmlEvtDoc = SubmitQuery(QueryType.Application1001);
                if (xmlEvtDoc == null)
                    return;
                var currentVcVersion = VCCommonFunc.Instance.GetBuildVersion();
                for (var evt = xmlEvtDoc.FirstChild(); evt != null; evt = evt.NextSibling())
                {
                    try
                    {
                        var systemNode = evt.FindChild("System");
                        var provider = systemNode.FindChild("Provider");
                        var providerName = provider.GetAttrValue("Name");
                        if (providerName == "Windows Error Reporting")
                        {
                            var timecreated = systemNode.FindChild("TimeCreated");
                            string systemTimeValue = timecreated.GetAttrValue("SystemTime");
                            DateTime? systemTime = ConvertToDate(systemTimeValue);
                            // The window test uses the date cut to midnight, while the ticks
                            // stamped on each entry come from parsing the full timestamp.
                            if (systemTime.HasValue && start <= systemTime.Value && systemTime.Value <= end)
                            {
                                var eventData = evt.FindChild("EventData");
                                var eventName = eventData.GetChildContentByIndex(2);
                                var dtimestamp = DateTime.Parse(systemTimeValue, _culture);
                                if (eventName.Equals("APPCRASH"))
                                {
                                    var resultBucket = eventData.GetChildContentByIndex(0);
                                    var application = eventData.GetChildContentByIndex(5);
                                    var applicationVersion = eventData.GetChildContentByIndex(6);
                                    var dependencyName = eventData.GetChildContentByIndex(8);
                                    var dependencyVersion = eventData.GetChildContentByIndex(9);
                                    var extensionKey = new List<string> { "BacketID", resultBucket };
                                    var mtrc = new BaseMetricEntry
                                    {
                                        NewApplicationID = "VAIO Care D",
                                        Area = currentVcVersion,
                                        Function = "VAIOCare",
                                        Action = "UnresolvedIssues",
                                        Result = "APPCRASH",
                                        ResolutionInSeconds = 0,
                                        StartTicks = dtimestamp.Ticks,
                                        EndTicks = dtimestamp.Ticks,
                                        Value = 1,
                                        ExtensionKeys = extensionKey
                                    };
                                    MetricsController.LogItem(mtrc);
                                    // mtrc.ExtensionKeys refers to this same list, so Clear and
                                    // Add change the keys seen by the next LogItem call on the
                                    // same entry.
                                    extensionKey.Clear();
                                    extensionKey.Add("AppInfo");
                                    extensionKey.Add(application);
                                    extensionKey.Add(applicationVersion);
                                    MetricsController.LogItem(mtrc);
                                    extensionKey.Clear();
                                    extensionKey.Add("DependcyInfo");
                                    extensionKey.Add(dependencyName);
                                    extensionKey.Add(dependencyVersion);
                                    MetricsController.LogItem(mtrc);
                                }
                                else if (eventName.Equals("MoAppCrash"))
                                {
                                    var resultBucket = eventData.GetChildContentByIndex(0);
                                    var application = eventData.GetChildContentByIndex(5);
                                    // MoAppCrash reads the application version from child 7 and
                                    // the dependency from 9 and 10, one position later than
                                    // APPCRASH uses for each.
                                    var applicationVersion = eventData.GetChildContentByIndex(7);
                                    var dependencyName = eventData.GetChildContentByIndex(9);
                                    var dependencyVersion = eventData.GetChildContentByIndex(10);
                                    var extensionKey = new List<string> { "BacketID", resultBucket };
                                    var mtrc = new BaseMetricEntry()
                                    {
                                        NewApplicationID = "VAIO Care D",
                                        Area = currentVcVersion,
                                        Function = "VAIOCare",
                                        Action = "UnresolvedIssues",
                                        Result = "MoAppCrash",
                                        ResolutionInSeconds = 0,
                                        StartTicks = dtimestamp.Ticks,
                                        EndTicks = dtimestamp.Ticks,
                                        Value = 1,
                                        ExtensionKeys = extensionKey
                                    };
                                    MetricsController.LogItem(mtrc);
                                    extensionKey.Clear();
                                    extensionKey.Add("AppInfo");
                                    extensionKey.Add(application);
                                    extensionKey.Add(applicationVersion);
                                    MetricsController.LogItem(mtrc);
                                    extensionKey.Clear();
                                    extensionKey.Add("DependcyInfo");
                                    extensionKey.Add(dependencyName);
                                    extensionKey.Add(dependencyVersion);
                                    MetricsController.LogItem(mtrc);
                                }
                                else if (eventName.Equals("BlueScreen"))
                                {
                                    var resultBucket = eventData.GetChildContentByIndex(0);
                                    var extensionKey = new List<string> { "BacketID", resultBucket };
                                    var mtrc = new BaseMetricEntry()
                                    {
                                        NewApplicationID = "VAIO Care D",
                                        Area = currentVcVersion,
                                        Function = "VAIOCare",
                                        Action = "UnresolvedIssues",
                                        Result = "BlueScreen",
                                        ResolutionInSeconds = 0,
                                        StartTicks = dtimestamp.Ticks,
                                        EndTicks = dtimestamp.Ticks,
                                        Value = 1,
                                        ExtensionKeys = extensionKey
                                    };
                                    MetricsController.LogItem(mtrc);
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                // Runs once after all events, updating the metrics file through the metrics log
                // service when one is registered.
                var metricsLogService = AppCore.ApplicationService.GetInstanceOf<IMetricsLog>();

                if (metricsLogService != null)
                {
                    metricsLogService.UpdateMetricsFile();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Selects the event query; only the two diagnostic types are cached.
        /// </summary>
        private enum QueryType
        {
            Application1001,
            System1003,
            Diagnostic100,
            Diagnostic200
        }
        /// <summary>
        /// Chooses event 100 with child index 5 or event 200 with index 3 in the averaging methods.
        /// </summary>
        private enum DiagnosticType
        {
            Startup,
            Shutdown
        }
        /// <summary>
        /// Picks the wevtutil arguments and reuses cached output for the diagnostic types;
        /// otherwise it runs wevtutil and wraps the output in a rootNode element, since that XML
        /// output is a sequence of Event elements with no single root. Diagnostic output is cached
        /// before it is parsed, so unparsable text is reused too. Returns null when loading fails
        /// or anything throws.
        /// </summary>
        private XMLWrapper SubmitQuery(QueryType queryType)
        {
            string xmlEvents = null;
            XMLWrapper xmlEvtDoc = null;
            try
            {
                string query;
                switch (queryType)
                {
                    case QueryType.Application1001:
                        query = Application1001EventsQuery;
                        break;
                    case QueryType.Diagnostic100:
                        query = string.Format(DiagnosticsQuery, 100);
                        xmlEvents = _diagnostics100Events;
                        break;
                    case QueryType.Diagnostic200:
                        query = string.Format(DiagnosticsQuery, 200);
                        xmlEvents = _diagnostics200Events;
                        break;
                    case QueryType.System1003:
                        query = System1003EventQuery;
                        break;
                    // Any other value falls back to the System query.
                    default:
                        query = System1003EventQuery;
                        break;
                }

                if (xmlEvents == null)
                {
                    var output = LaunchProgram("wevtutil", query, "", false);
                    xmlEvents = String.Format("<rootNode>{0}</rootNode>", output);
                }

                switch (queryType)
                {
                    case QueryType.Diagnostic100:
                        _diagnostics100Events = xmlEvents;
                        break;
                    case QueryType.Diagnostic200:
                        _diagnostics200Events = xmlEvents;
                        break;
                }

                xmlEvtDoc = new XMLWrapper();
                if (!xmlEvtDoc.LoadXml(xmlEvents))
                {
                    xmlEvtDoc = null;
                }
            }
            catch (Exception)
            {
            }

            return xmlEvtDoc;
        }
        /// <summary>
        /// Runs when the last data collection stamp is more than seven days older than
        /// _currentDateTime. It builds 7-day windows, constructs the report with metrics,
        /// optionally logs unresolved bucket ids, then stores the new stamp. A missing stamp is
        /// stored as now, so the first call only starts the clock. An exception skips storing the
        /// stamp, so the next call tries again.
        /// </summary>
        private void CreateWeeklyMetricsReport()
        {
            try
            {
                if (GetDateIntelDataLastCollected().AddDays(7) < _currentDateTime)
                {
                    // SetIntelData(7) sets the two windows ConstructReport compares: the last week
                    // against the week before.
                    SetIntelData(7);
                    ConstructReport(true);
                    //The reason of this (AddUnResolvedBIdsToMetrics) runs at here because if do AddUnResolvedBIdsToMetrics may 
                    //double data in metrics file after package report.
                    var configMgr = AppCore.ApplicationService.GetInstanceOf<IConfigurationMgr>();
                    // The configuration manager is used without a null check; an exception here is
                    // caught below and leaves the stamp unchanged.
                    if (configMgr.IsFeatureAvailable("UnResolvedBIds"))
                    {
                        AddUnResolvedBIdsToMetrics();
                    }

                    SetDateIntelDataLastCollected();
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Packages data when the last performance stamp is over seven days old, covering the whole
        /// days since it: a stamp 9.5 days back gives PackageIntelData(9). A missing stamp is
        /// stored as now and nothing is packaged.
        /// </summary>
        private void CreateWeeklyIntelReport()
        {
            try
            {
                var dateIntelPerfLastCollected = GetDateIntelPerformanceLastCollected();
                if (dateIntelPerfLastCollected.AddDays(7) < _currentDateTime)
                {
                    var days = (_currentDateTime - dateIntelPerfLastCollected).Days;
                    PackageIntelData(days);
                    SetDateIntelPerformanceLastCollected();
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Stores the cached formatted time, so every stamp written by this instance carries the
        /// same value.
        /// </summary>
        private void SetDateIntelPerformanceLastCollected()
        {
            VCCommonFunc.SetRegistryValue(RegistryValueIntelPerfLastCollected, FormattedDateTime);
        }
        /// <summary>
        /// Inside the agent service it sets the clock, packages weekly data and runs Summarize. In
        /// any other host it starts the service and forwards the call through the proxy once
        /// WaitForEvent returns true. All exceptions are swallowed.
        /// </summary>
        public void PrepareIntelData(DateTime currentDateTime)
        {
            try
            {
                if (AppCore.HostProcess == VCHostProcess.VCAgentService)
                {
                    _currentDateTime = currentDateTime;
                    CreateWeeklyIntelReport();
                    var isEnableIntelCollect = IntelCollectionEnabled();
                    Summarize(isEnableIntelCollect);
                }
                else
                {
                    VCCommonFunc.Instance.OpenVCAgentServic();
                    var proxy = new WCF.IntelProxy();
                    if (WCF.IntelProxy.WaitForEvent(ref proxy))
                    {
                        proxy.PrepareIntelData(currentDateTime);
                        proxy.Close();
                    }

                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Same host split as PrepareIntelData. In the service it resets the report through
        /// Initialize before the weekly metrics check, so report entries from earlier runs are
        /// dropped.
        /// </summary>
        public void CollectSingleIntelLogs(DateTime currentDateTime)
        {
            try
            {
                if (AppCore.HostProcess == VCHostProcess.VCAgentService)
                {
                    _currentDateTime = currentDateTime;
                    Initialize();
                    CreateWeeklyMetricsReport();
                }
                else
                {
                    VCCommonFunc.Instance.OpenVCAgentServic();
                    var proxy = new WCF.IntelProxy();
                    if (WCF.IntelProxy.WaitForEvent(ref proxy))
                    {
                        proxy.CollectSingleIntelLogs(currentDateTime);
                        proxy.Close();
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Asks other modules for the RunIntelMonitor setting and takes the reply whose plugin name
        /// equals OneClickCareBLRes. The value is read as soon as Ask returns, so it reflects only
        /// replies the callback has handled by then, and it is false otherwise. First throws when
        /// no reply has that plugin name, and PluginReply must be a boxed bool.
        /// </summary>
        private static bool IntelCollectionEnabled()
        {
            var isEnableIntelCollect = false;
            Action<CrossModuleCallbackData[]> configQueryCallback = replyData =>
            {
                if (replyData.Length > 0)
                {
                    var response = replyData.First(e => e.PluginName.Equals(OneClickCareBLRes)); // in case other plugin also responses

                    if (response != null)
                        isEnableIntelCollect = (bool)response.PluginReply;
                }

            };
            var msg = new QueryConfigSettingXME { EventTarget = "RunIntelMonitor" };

            CrossModuleCommunication<QueryConfigSettingXME>.Ask(msg, configQueryCallback); // Should be ONE and ONLY one module to reply this calling
            return isEnableIntelCollect;
        }
        private void SetDateIntelDataLastCollected()
        {
            VCCommonFunc.SetRegistryValue(RegistryValueIntelDataLastCollected, FormattedDateTime);
        }

        /// <summary>
        /// Returns the stored stamp, or stores and returns now when it is missing or not in
        /// yyyy/MM/dd form, so the seven-day checks wait a full week.
        /// </summary>
        private DateTime GetDateIntelDataLastCollected()
        {
            var defaultDate = _currentDateTime;
            var regDate = GetRegistryDate(RegistryValueIntelDataLastCollected);
            if (regDate.HasValue)
            {
                defaultDate = regDate.Value;
            }
            else
            {
                SetDateIntelDataLastCollected();
            }
            return defaultDate;
        }

        /// <summary>
        /// Same behavior for the performance stamp.
        /// </summary>
        private DateTime GetDateIntelPerformanceLastCollected()
        {
            var defaultDate = _currentDateTime;
            var regDate = GetRegistryDate(RegistryValueIntelPerfLastCollected);

            if (regDate.HasValue)
            {
                defaultDate = regDate.Value;
            }
            else
            {
                SetDateIntelPerformanceLastCollected();
            }
            return defaultDate;
        }

        /// <summary>
        /// Formatted once from _currentDateTime on first access and reused for this instance's
        /// lifetime, so later changes to _currentDateTime do not reach the stored stamps.
        /// </summary>
        private string FormattedDateTime
        {
            get
            {
                if (String.IsNullOrWhiteSpace(_formattedDateTime)) // avoid each caller resets it.
                {
                    _formattedDateTime = MetricsUtility.FormatDate(_currentDateTime);
                }
                return _formattedDateTime;
            }
        }
        /// <summary>
        /// Parses only an exact yyyy/MM/dd value with the US culture from MetricsUtility; a value
        /// with a time part or another layout returns null.
        /// </summary>
        private DateTime? GetRegistryDate(string key)
        {
            DateTime? defaultDate = null;
            var regDate = VCCommonFunc.GetRegistryValue(key);
            DateTime parsedRegDateTime;
            if (!String.IsNullOrEmpty(regDate) && DateTime.TryParseExact(regDate, "yyyy/MM/dd", MetricsUtility.USCulture, DateTimeStyles.None, out parsedRegDateTime))
            {
                defaultDate = parsedRegDateTime;
            }
            return defaultDate;
        }


        #endregion
    }
}
