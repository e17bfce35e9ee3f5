/*
 * Reads text reports from the UpldReports subfolder of a configured data folder and turns them
 * into metric entries sent through the metrics controller. Four public entry points each scan that
 * folder on their own: plist files yield header settings and the processes with the longest summed
 * run time; .tdt files whose names contain SCP yield clock speed, CPU utilization and shutdown or
 * suspend events; names containing BATT yield a summed battery cycle count over the header's time
 * span; names containing THERM are split into [VersionDate] blocks. Each entry point returns false
 * when the folder is missing or an exception escapes, and true otherwise, and metrics logged
 * before a failure stay logged. The class holds no fields, so the entry points can be called in
 * any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace IntelMonitorBL
{
    /// <summary>
    /// One comma-separated process row, kept as raw strings in column order; ProcessesContent fills
    /// the fields from columns 0 to 13, and only totalTimeRun is parsed later, by
    /// GetLogItemsByTotalTime.
    /// </summary>
    public class ProcessInfo
    {
        public string ProcessName;
        public string ProcessVer;
        public string ProcessType;
        public string firstStartTime;
        public string totalTimeRun;
        public string numRuns;
        public string cpu_kernel_sec;
        public string cpu_user_sec;
        public string IObytes_Read;
        public string IObytes_Write;
        public string IObytes_Other;
        public string pagefaults;
        public string processDesc;
        public string processCompany;
    }
    /// <summary>
    /// Run time summed across rows that share company, name and version; GetLogItemsByTotalTime
    /// builds these and IsContainsKey compares all three strings to find a match.
    /// </summary>
    public class LogInfo
    {
        public string ProcessName;
        public string ProcessVer;
        public string processCompany;
        public TimeSpan totalRunTime;
    }

    /// <summary>
    /// Markers searched for in [SStatesEvents] lines; SUSPEND is a prefix of SUSPENDBOOT, so a line
    /// holding SUSPENDBOOT also contains SUSPEND, and AnalyzeSstateContent orders its checks around
    /// that.
    /// </summary>
    public class DownType
    {
        public const string SHUTDOWN = "SSTATE_SHUTDOWN";
        public const string OFFOTHER = "SSTATE_OFFOTHER";
        public const string SUSPEND = "SSTATE_SUSPEND";
        public const string SUSPENDBOOT = "SSTATE_SUSPENDBOOT";
    }

    public class CoreTempInfo
    {
        public string dateinfo;
        public string instance;
        public string average;
        public string stddev;
    }
    public class CollectIntelFileData
    {
        /// <summary>
        /// Returns true once every plist file in the folder has been handled, and false if the
        /// folder is missing or any read or parse throws; a throw stops the loop, so later files
        /// are not processed.
        /// </summary>
        public bool CollectInfoFromPlist()
        {
            bool retVal = false;
            try
            {
                string UpldReports = string.Format("{0}\\UpldReports", VAIOCare.Utilities.VCUtilities.VCPathManager.IntelDataFolderPath);

                if (Directory.Exists(UpldReports))
                {
                    string[] plistfiles = Directory.GetFiles(UpldReports, "*.plist");

                    string fileContent = string.Empty;
                    foreach (string filePath in plistfiles)
                    {
                        string headerContent = string.Empty;
                        string processContent = string.Empty;
                        using (StreamReader fileReader = new StreamReader(filePath))
                        {
                            fileContent = fileReader.ReadToEnd();
                        }

                        // Everything up to and including the end tag is the header, and the rest
                        // is the process list; a file without the tag leaves both empty and is
                        // skipped.
                        int endTagIndex = fileContent.IndexOf("</header>");

                        if (endTagIndex != -1)
                        {
                            // The end tag is 9 characters, so adding 9 keeps it in the header.
                            headerContent = fileContent.Substring(0, endTagIndex + 9);
                            // Skips the single character after the tag and drops the file's last
                            // character; for a 100-character file with the tag at 40, the header
                            // is characters 0 to 48 and the process text is characters 50 to 98.
                            // If too little text follows the tag, the length turns negative,
                            // Substring throws, and the outer catch returns false.
                            processContent = fileContent.Substring(endTagIndex + 10, fileContent.Length - endTagIndex - 11);
                        }
                        if (!string.IsNullOrEmpty(headerContent))
                        {
                            ProcessHeaderContent(headerContent);
                        }
                        if (!string.IsNullOrEmpty(processContent))
                        {
                            ProcessesContent(processContent);
                        }
                    }

                    retVal = true;
                }
            }
            catch
            {
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Same folder as the plist scan, but only .tdt files whose name after the last backslash
        /// contains "SCP" (case-sensitive) are read. The pStateHistograms section is not analyzed.
        /// </summary>
        public bool CollectInfoFromSCP()
        {
            bool retVal = false;
            try
            {
                string UpldReports = string.Format("{0}\\UpldReports", VAIOCare.Utilities.VCUtilities.VCPathManager.IntelDataFolderPath);

                if (Directory.Exists(UpldReports))
                {
                    string[] SCPfiles = Directory.GetFiles(UpldReports, "*.tdt");

                    string fileContent = string.Empty;

                    int index = -1;

                    foreach (string filePath in SCPfiles)
                    {
                        string headerContent = string.Empty;
                        string cStateContent = string.Empty;
                        string SStateContent = string.Empty;
                        index = filePath.LastIndexOf("\\");
                        if (index != -1)
                        {
                            string fileName = filePath.Substring(index + 1, filePath.Length - index - 1);

                            if (fileName.Contains("SCP"))
                            {
                                using (StreamReader fileReader = new StreamReader(filePath))
                                {
                                    fileContent = fileReader.ReadToEnd();
                                }

                                // Sections are cut by marker position: the header runs from
                                // [Header] to [CStateAverages], the C-state part runs from there
                                // to [PStateHistograms], and the S-state part runs from
                                // [SStatesEvents] to the end. A section is taken only when its
                                // markers exist and are in order.
                                index = fileContent.IndexOf("[Header]");
                                int endindex1 = fileContent.IndexOf("[CStateAverages]");
                                int endindex2 = fileContent.IndexOf("[PStateHistograms]");
                                int endindex3 = fileContent.IndexOf("[SStatesEvents]");

                                if (index != -1 && endindex1 != -1 && endindex1>index)
                                {
                                    headerContent = fileContent.Substring(index, endindex1 - index);
                                }
                                if (endindex1 != -1 && endindex2 != -1 && endindex2 > endindex1)
                                {
                                    cStateContent = fileContent.Substring(endindex1, endindex2 - endindex1);
                                }
                                if (endindex3 != -1)
                                {
                                    // Drops the file's last character, which keeps the closing
                                    // line out of the event lines.
                                    SStateContent = fileContent.Substring(endindex3, fileContent.Length - endindex3 -1);
                                }

                                // Order matters only for metric ordering; each analyzer parses its
                                // own text and may throw, which the catch below turns into false
                                // for the whole call.
                                if (!string.IsNullOrEmpty(headerContent))
                                {
                                    AnalyzeSCPHeaderContent(headerContent);
                                }
                                if (!string.IsNullOrEmpty(cStateContent))
                                {
                                    AnalyzeCstateContent(cStateContent);
                                }
                                if (!string.IsNullOrEmpty(SStateContent))
                                {
                                    AnalyzeSstateContent(SStateContent);
                                }
                            }
                        }
                    }

                    retVal = true;
                }
            }
            catch
            {
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Reads .tdt files whose name contains "THERM" and cuts them into blocks that each start
        /// at a [VersionDate] marker.
        /// </summary>
        public bool CollectInfoFromTHERM()
        {
            bool retVal = false;
            try
            {
                string UpldReports = string.Format("{0}\\UpldReports", VAIOCare.Utilities.VCUtilities.VCPathManager.IntelDataFolderPath);

                if (Directory.Exists(UpldReports))
                {
                    string[] THERMfiles = Directory.GetFiles(UpldReports, "*.tdt");

                    string fileContent = string.Empty;
                    string tmpContent = string.Empty;
                    string coretempContent = string.Empty;

                    int index = -1;

                    foreach (string filePath in THERMfiles)
                    {
                        index = filePath.LastIndexOf("\\");
                        if (index != -1)
                        {
                            string fileName = filePath.Substring(index + 1, filePath.Length - index - 1);

                            if (fileName.Contains("THERM"))
                            {
                                using (StreamReader fileReader = new StreamReader(filePath))
                                {
                                    fileContent = fileReader.ReadToEnd();
                                }

                                int tmpIndex;
                                // index is the first marker and tmpIndex the last; when they are
                                // equal (one marker, or none and both -1) the loop is skipped and
                                // the whole file goes on as tmpContent.
                                index = fileContent.IndexOf("[VersionDate]");
                                tmpIndex = fileContent.LastIndexOf("[VersionDate]");

                                tmpContent = fileContent;

                                List<string> contents = new List<string>();

                                // Peels blocks off from the end: each pass keeps the text from the
                                // last marker to the end minus its final character, then truncates
                                // before that marker. With markers at 10, 50 and 90 in 130
                                // characters, the blocks are 90 to 128 and then 50 to 88, and the
                                // loop stops when the last marker left is the one at 10, so
                                // contents are in reverse file order and tmpContent keeps
                                // characters 0 to 49.
                                while (tmpIndex != -1 && tmpIndex != index)
                                {
                                    coretempContent = tmpContent.Substring(tmpIndex, tmpContent.Length - tmpIndex - 1);
                                    contents.Add(coretempContent);

                                    tmpContent = tmpContent.Substring(0, tmpIndex);
                                    tmpIndex = tmpContent.LastIndexOf("[VersionDate]");
                                }
                                if (tmpIndex == index)
                                {
                                    AnalyzeCoreTempContent(contents, tmpContent);
                                }
                            }
                        }
                    }

                    retVal = true;
                }
            }
            catch
            {
                retVal = false;
            }
            
            return retVal;
        }

        /// <summary>
        /// Reads .tdt files whose name contains "BATT", sums every cycle count found, and logs one
        /// Sum metric per file covering the time range read from the file's header.
        /// </summary>
        public bool CollectInfoFromBATT()
        {
            bool retVal = false;
            try
            {
                string UpldReports = string.Format("{0}\\UpldReports", VAIOCare.Utilities.VCUtilities.VCPathManager.IntelDataFolderPath);

                if (Directory.Exists(UpldReports))
                {
                    string[] BATTfiles = Directory.GetFiles(UpldReports, "*.tdt");

                    string fileContent = string.Empty;
                    string contentTmp = string.Empty;
                    string contentBattCyc = string.Empty;

                    int index = -1;

                    foreach (string filePath in BATTfiles)
                    {
                        index = filePath.LastIndexOf("\\");
                        if (index != -1)
                        {
                            string fileName = filePath.Substring(index + 1, filePath.Length - index - 1);

                            if (fileName.Contains("BATT"))
                            {
                                using (StreamReader fileReader = new StreamReader(filePath))
                                {
                                    fileContent = fileReader.ReadToEnd();
                                }

                                contentTmp = fileContent;
                                int index1 = contentTmp.LastIndexOf("[Power-BattCycles]");
                                int index2 = contentTmp.LastIndexOf("[SystemChargeDischarge]");
                                int cycleCount = 0;

                                // Both stay at the current UTC time unless ProcessBattHeader
                                // parses dates, in which case the logged resolution is about zero
                                // seconds.
                                DateTime startTime = DateTime.UtcNow;
                                DateTime endTime = DateTime.UtcNow;

                                // Walks the file backward, pairing the last [Power-BattCycles]
                                // with the last [SystemChargeDischarge] before truncating at the
                                // cycles marker. A charge marker that comes before its cycles
                                // marker gives a negative length, Substring throws, and the call
                                // returns false.
                                while (index1 != -1 && index2 != -1)
                                {
                                    contentBattCyc = contentTmp.Substring(index1, index2 - index1);

                                    ProcessBattCycle(contentBattCyc, ref cycleCount);

                                    contentTmp = contentTmp.Substring(0, index1);
                                    index1 = contentTmp.LastIndexOf("[Power-BattCycles]");
                                    index2 = contentTmp.LastIndexOf("[SystemChargeDischarge]");
                                }

                                // After the loop, contentTmp is the text before the first cycles
                                // section, which is where the header is searched for.
                                string headerContent = string.Empty;
                                index = contentTmp.IndexOf("[HeaderV5]");
                                int index11 = contentTmp.LastIndexOf("[VersionDate]");

                                if (index != -1 && index11 > index)
                                {
                                    headerContent = contentTmp.Substring(index, index11 - index);
                                }

                                // An empty header is passed on as well; ProcessBattHeader then
                                // fails inside its own catch and leaves both times unchanged.
                                ProcessBattHeader(headerContent, ref startTime, ref endTime);

                                // Whole seconds between the header's start and end, used as the
                                // metric's resolution.
                                int tspan = (int)(endTime-startTime).TotalSeconds;

                                string buildver = VAIOCare.Utilities.VCUtilities.VCCommonFunc.Instance.GetBuildVersion();

                                VAIOCareToolkit.APIs.BaseMetricEntry baseMetricEntry = new VAIOCareToolkit.APIs.BaseMetricEntry()
                                {
                                    NewApplicationID = "VAIO Care D",
                                    Area = buildver,
                                    Function = "BATT_Perf",
                                    Action = "BattCycles",
                                    StartTicks = startTime.Ticks,
                                    EndTicks = endTime.Ticks,
                                    ResolutionInSeconds = tspan,
                                    AggregationType = VAIOCareToolkit.APIs.AggregationType.Sum,
                                    Value = cycleCount
                                };
                                VAIOCareToolkit.Metrics.MetricsController.LogItem(baseMetricEntry, false);
                            }
                        }
                    }

                    retVal = true;
                }
            }
            catch
            {
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Adds the second field of each non-title line to cycleCount. For the line "x,12\r", the
        /// field loses its last character to become "12", so 12 is added. A field that is not an
        /// integer makes Convert.ToInt32 throw, and the exception reaches the caller's catch.
        /// </summary>
        private void ProcessBattCycle(string battCycleContent, ref int cycleCount)
        {
            string cntstr = string.Empty;

            string[] lns = battCycleContent.Split('\n');
            foreach(string line in lns)
            {
                if(!string.IsNullOrEmpty(line))
                {
                    string[] words = line.Split(',');
                    // Lines with one field are skipped, as is the section title line.
                    if ( words.Length>1 && words[0].Contains("[Power-BattCycles]") == false)
                    {
                        cntstr = words[1].Remove(words[1].Length - 1);
                        cycleCount += Convert.ToInt32(cntstr);
                    }
                }
            }
        }


        /// <summary>
        /// Takes the start and end times from fields 3 and 4 of the header's second line, removing
        /// the end field's last character before parsing. Either value is replaced only when it
        /// parses, and any exception, such as a header with fewer than two lines, is swallowed so
        /// the caller keeps its defaults.
        /// </summary>
        private void ProcessBattHeader(string header, ref DateTime start, ref DateTime end)
        {
            try
            {
                string[] lines = header.Split('\n');
                string[] words = lines[1].Split(',');
                string start1 = string.Empty;
                string end1 = string.Empty;
                if (words.Length > 4)
                {
                    start1 = words[3];

                    end1 = words[4];
                    end1 = end1.Remove(end1.Length - 1);

                    DateTime parsed;
                    if (DateTime.TryParse(start1, out parsed))
                    {
                        start = parsed;
                    }
                    if (DateTime.TryParse(end1, out parsed))
                    {
                        end = parsed;
                    }
                }
            }
            catch
            {
            }
        }

        private void AnalyzeCoreTempContent(List<string> coreTempContents, string headerContent)
        {
            string coreTempContent = string.Empty;
            string tmpContent = string.Empty;
            string lnContent = string.Empty; 

            int index1;
            int index2;

            for (int i = 0; i < coreTempContents.Count; i++)
            {
                coreTempContent = coreTempContents[i];

                index1 = coreTempContent.IndexOf("[HeaderV5]");
                index2 = coreTempContent.IndexOf("[CoreTempOffsetData]");
                if (index1 != -1 && index2 != -1)
                {
                    tmpContent = coreTempContent.Substring(index1, index2 - index1);

                    lnContent = coreTempContent.Substring(index2, coreTempContent.Length - index2 - 1);
                }

                string[] lns = lnContent.Split('\n');
            }
        }

        private void AnalyzeThermHeaderContent(string headerContent, ref string startTime, ref string endTime)
        {
        }

        /// <summary>
        /// Logs the third field of the header's second-to-last line as MaxClockSpeed. The header
        /// text ends with a newline before [CStateAverages], so the last element of the split is
        /// empty and the element before it is the final data line. At least three split elements
        /// are required.
        /// </summary>
        private void AnalyzeSCPHeaderContent(string headContent)
        {
            string[] ctrls = headContent.Split('\n');
            if(ctrls.Length-2 > 0)
            {
                string cont = ctrls[ctrls.Length - 2];
                if (cont.Contains(","))
                {
                    string[] words = cont.Split(',');
                    if (words.Length > 2)
                    {
                        string buildVer = VAIOCare.Utilities.VCUtilities.VCCommonFunc.Instance.GetBuildVersion();
                        VAIOCareToolkit.Metrics.MetricsController.LogItem(VAIOCareToolkit.Metrics.ApplicationIDEnum.VAIO_Care_D, buildVer, "SCP_Perf", "MaxClockSpeed", words[2]);
                    }
                }
            }
        }

        /// <summary>
        /// Logs one Average metric for each line containing "_Total", with the value taken from its
        /// fifth field. Every entry shares a time range made from the first field of the third line
        /// and of the second-to-last line.
        /// </summary>
        private void AnalyzeCstateContent(string cStateContent)
        {
            string[] lines = cStateContent.Split('\n');

            string line = string.Empty;
            string value = string.Empty;

            double dVal = 0;

            string startTimestr = lines[2].Split(',')[0];
            string endtimeStr = lines[lines.Length - 2].Split(',')[0];

            DateTime startTime = DateTime.UtcNow;
            // A failed TryParse sets its out value to DateTime.MinValue, so the UtcNow starting
            // values do not survive a bad timestamp.
            DateTime.TryParse(startTimestr, out startTime);
            DateTime endTime = DateTime.UtcNow;
            DateTime.TryParse(endtimeStr, out endTime);
            int resolutionInSeconds = 0;

            // Resolution stays 0 unless the end time is later than the start time.
            if (endTime > startTime)
            {
                resolutionInSeconds = (int)(endTime - startTime).TotalSeconds;
            }

            string buildVer = VAIOCare.Utilities.VCUtilities.VCCommonFunc.Instance.GetBuildVersion();

            for (int i = 0; i < lines.Length; i++)
            {
                line = lines[i];
                if (!string.IsNullOrEmpty(line) && line.Contains("_Total"))
                {
                    int intVal = 0;
                    // A matching line with fewer than five fields throws IndexOutOfRangeException,
                    // which is not caught here and fails the whole SCP scan, as does a section
                    // with fewer than three lines.
                    value = line.Split(',')[4];
                    if (double.TryParse(value, out dVal))
                    {
                        // Convert.ToInt32 rounds half to even, so 2.5 becomes 2 and 3.5 becomes 4;
                        // a value that does not parse is logged as 0.
                        intVal = Convert.ToInt32(dVal);
                    }

                    VAIOCareToolkit.APIs.BaseMetricEntry baseMetricEntry = new VAIOCareToolkit.APIs.BaseMetricEntry()
                    {
                        NewApplicationID = "VAIO Care D",
                        Area = buildVer,
                        Function = "SCP_Perf",
                        Action = "CPU Utilization",
                        AggregationType = VAIOCareToolkit.APIs.AggregationType.Average,
                        StartTicks = startTime.Ticks,
                        EndTicks = endTime.Ticks,
                        ResolutionInSeconds = resolutionInSeconds,
                        Value = intVal
                    };

                    VAIOCareToolkit.Metrics.MetricsController.LogItem(baseMetricEntry, false);
                }
            }
        }

        /// <summary>
        /// Logs one DownType event per line, for the first marker that matches. SHUTDOWN is checked
        /// first; SUSPEND is accepted only without SUSPENDBOOT, because the shorter marker is
        /// contained in the longer one.
        /// </summary>
        private void AnalyzeSstateContent(string sStateContent)
        {
            string[] lines = sStateContent.Split('\n');

            string line = string.Empty;
            string buildVer = VAIOCare.Utilities.VCUtilities.VCCommonFunc.Instance.GetBuildVersion();

            for (int i = 0; i < lines.Length; i++)
            {
                line = lines[i];
                if (line.Contains(DownType.SHUTDOWN))
                {
                    VAIOCareToolkit.Metrics.MetricsController.LogItem(VAIOCareToolkit.Metrics.ApplicationIDEnum.VAIO_Care_D, buildVer, "SCP_Perf", "SStatesEvents", "DownType", new string[]{DownType.SHUTDOWN});
                }
                else if (line.Contains(DownType.SUSPEND) && !line.Contains(DownType.SUSPENDBOOT))
                {
                    VAIOCareToolkit.Metrics.MetricsController.LogItem(VAIOCareToolkit.Metrics.ApplicationIDEnum.VAIO_Care_D, buildVer, "SCP_Perf", "SStatesEvents", "DownType", new string[] { DownType.SUSPEND });
                }
                else if (line.Contains(DownType.SUSPENDBOOT))
                {
                    VAIOCareToolkit.Metrics.MetricsController.LogItem(VAIOCareToolkit.Metrics.ApplicationIDEnum.VAIO_Care_D, buildVer, "SCP_Perf", "SStatesEvents", "DownType", new string[] { DownType.SUSPENDBOOT });
                }
                else if (line.Contains(DownType.OFFOTHER))
                {
                    VAIOCareToolkit.Metrics.MetricsController.LogItem(VAIOCareToolkit.Metrics.ApplicationIDEnum.VAIO_Care_D, buildVer, "SCP_Perf", "SStatesEvents", "DownType", new string[] { DownType.OFFOTHER });
                }
            }
        }

        /// <summary>
        /// Logs the header lines that hold any of three settings, using the text before the first
        /// '=' as the action and the text after it as the value; any '\r' left by splitting on '\n'
        /// stays in the value. A matching line with no '=' throws, and the plist scan returns
        /// false.
        /// </summary>
        private void ProcessHeaderContent(string headerContent)
        {
            string[] lines = headerContent.Split('\n');
            string ln = string.Empty;

            string buildVer = VAIOCare.Utilities.VCUtilities.VCCommonFunc.Instance.GetBuildVersion();

            for (int i = 0; i < lines.Length; i++)
            {
                ln = lines[i];
                if (ln.Contains("baseUTCOffset_sec") == true)
                {
                    VAIOCareToolkit.Metrics.MetricsController.LogItem(VAIOCareToolkit.Metrics.ApplicationIDEnum.VAIO_Care_D, buildVer, "Plist_Perf", ln.Split('=')[0], ln.Split('=')[1]);
                }
                else if (ln.Contains("OS_servicePack") == true)
                {
                    VAIOCareToolkit.Metrics.MetricsController.LogItem(VAIOCareToolkit.Metrics.ApplicationIDEnum.VAIO_Care_D, buildVer, "Plist_Perf", ln.Split('=')[0], ln.Split('=')[1]);
                }
                else if (ln.Contains("default_browser") == true)
                {
                    VAIOCareToolkit.Metrics.MetricsController.LogItem(VAIOCareToolkit.Metrics.ApplicationIDEnum.VAIO_Care_D, buildVer, "Plist_Perf", ln.Split('=')[0], ln.Split('=')[1]);
                }
            }
        }

        /// <summary>
        /// Works through the process text line by line. Rows with at least 14 comma fields are
        /// buffered, and each "&lt;/pList&gt;" line folds the buffer into per-process totals. At
        /// the end it logs the five processes with the highest totals plus any that tie with the
        /// fifth. Any exception is swallowed here, so a bad process list does not make
        /// CollectInfoFromPlist return false.
        /// </summary>
        private void ProcessesContent(string processesContent)
        {
            try
            {
                string[] lines = processesContent.Split('\n');
                string ln = string.Empty;
                string firststartime = string.Empty;
                string timerun = string.Empty;
                string timespan = string.Empty;

                DateTime startTime = DateTime.UtcNow;
                DateTime endTime = DateTime.UtcNow;
                int colIndex = 0;

                List<ProcessInfo> processList = new List<ProcessInfo>();
                List<LogInfo> totalTimeRunInfoList = new List<LogInfo>();

                for (int i = 0; i < lines.Length; i++)
                {
                    ln = lines[i];
                    if (ln.Contains("</pList>") == true)
                    {
                        //analyze the processes
                        GetLogItemsByTotalTime(ref processList, ref totalTimeRunInfoList);
                    }
                    else
                    {
                        if (ln.Contains("<pList:") == true)
                        {
                            colIndex = ln.IndexOf(":");
                            if (colIndex != -1 && ln.IndexOf(',') > colIndex)
                            {
                                timespan = ln.Substring(colIndex + 1, ln.Length - colIndex - 2);

                                firststartime = timespan.Split(',')[0];
                                timerun = timespan.Split(',')[1];

                                DateTime.TryParse(firststartime, out startTime);
                                DateTime.TryParse(timerun, out endTime);
                            }
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(ln) == false)
                            {
                                ProcessInfo info = new ProcessInfo();
                                {
                                    string[] words = ln.Split(',');
                                    // Rows with fewer than 14 fields are dropped; extra fields
                                    // beyond column 13 are ignored.
                                    if (words.Length > 13)
                                    {
                                        info.ProcessName = words[0];
                                        info.ProcessVer = words[1];
                                        info.ProcessType = words[2];
                                        info.firstStartTime = words[3];
                                        info.totalTimeRun = words[4];
                                        info.numRuns = words[5];
                                        info.cpu_kernel_sec = words[6];
                                        info.cpu_user_sec = words[7];
                                        info.IObytes_Read = words[8];
                                        info.IObytes_Write = words[9];
                                        info.IObytes_Other = words[10];
                                        info.pagefaults = words[11];
                                        info.processDesc = words[12];
                                        info.processCompany = words[13];

                                        processList.Add(info);
                                    }
                                }
                            }
                        }
                    }
                }
                // Totals gathered from every pList block in the text are ranked together, highest
                // first.
                List<LogInfo> sortedList = SortList(totalTimeRunInfoList);

                int j = 0;
                TimeSpan lasttotaltime = TimeSpan.Zero;

                string buildVer = VAIOCare.Utilities.VCUtilities.VCCommonFunc.Instance.GetBuildVersion();

                // For totals 9, 8, 7, 6, 5, 5, 5, 4, the first five are logged, the fifth total
                // (5) is remembered, the two further 5s are logged, and the 4 stops the loop, so
                // seven entries are logged.
                foreach (LogInfo item in sortedList)
                {
                    if (j < 5)
                    {
                        VAIOCareToolkit.Metrics.MetricsController.LogItem(VAIOCareToolkit.Metrics.ApplicationIDEnum.VAIO_Care_D, buildVer, "Plist_Perf", "top5TotalRunTimeOneMonth", item.ProcessName, item.ProcessVer, item.processCompany);
                        if (j == 4)
                        {
                            lasttotaltime = item.totalRunTime;
                        }
                    }
                    else
                    {
                        if (lasttotaltime != item.totalRunTime)
                        {
                            break;
                        }
                        else
                        {
                            VAIOCareToolkit.Metrics.MetricsController.LogItem(VAIOCareToolkit.Metrics.ApplicationIDEnum.VAIO_Care_D, buildVer, "Plist_Perf", "top5TotalRunTimeOneMonth", item.ProcessName, item.ProcessVer, item.processCompany);
                        }
                    }
                    j++;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Folds the buffered rows into totalTimeRunInfoList, keyed by company, name and version,
        /// then clears the buffer so the next pList block starts empty. Rows whose totalTimeRun is
        /// not a TimeSpan are skipped. If a key is seen with 01:00:00 and again with 00:30:00, its
        /// single entry becomes 01:30:00.
        /// </summary>
        void GetLogItemsByTotalTime(ref List<ProcessInfo> processlist, ref List<LogInfo> totalTimeRunInfoList)
        {
            int processCount = processlist.Count;

            TimeSpan currtotalTime = TimeSpan.Zero;
            int index = 0;

            for (int i = 0; i < processCount; i++)
            {
                LogInfo processitem = new LogInfo();
                TimeSpan ts;
                if (!TimeSpan.TryParse(processlist[i].totalTimeRun, out ts))
                {
                    continue;
                }

                processitem.ProcessName = processlist[i].ProcessName;
                processitem.ProcessVer = processlist[i].ProcessVer;
                processitem.processCompany = processlist[i].processCompany;

                if (IsContainsKey(totalTimeRunInfoList, processitem, ref index) == true)
                {
                    // The summed entry replaces the old one by removal and then appending, so
                    // updated entries move to the end; order does not matter because SortList
                    // reorders them later.
                    currtotalTime = totalTimeRunInfoList[index].totalRunTime + ts;
                    processitem.totalRunTime = currtotalTime;
                    totalTimeRunInfoList.RemoveAt(index);
                    totalTimeRunInfoList.Add(processitem);
                }
                else
                {
                    processitem.totalRunTime = ts;
                    totalTimeRunInfoList.Add(processitem);
                }
            }
            processlist.Clear();
        }

        /// <summary>
        /// Linear search for the first entry equal to info on all three strings, using
        /// case-sensitive ordinal comparison. index is written only on a match and is otherwise
        /// left as it was.
        /// </summary>
        bool IsContainsKey(List<LogInfo> list, LogInfo info, ref int index)
        {
            bool ret = false;
            LogInfo item = new LogInfo();
            for (int i = 0; i < list.Count; i++)
            {
                item = list[i];
                if (item.processCompany.Equals(info.processCompany)
                    && item.ProcessName.Equals(info.ProcessName)
                    && item.ProcessVer.Equals(info.ProcessVer))
                {
                    index = i;
                    ret = true;
                    break;
                }
            }

            return ret;
        }

        static IEnumerable<KeyValuePair<LogInfo, TimeSpan>> SortDictionary(Dictionary<LogInfo, TimeSpan> data)
        {
            var list = new List<KeyValuePair<LogInfo, TimeSpan>>(data);
            list.Sort(delegate(KeyValuePair<LogInfo, TimeSpan> first, KeyValuePair<LogInfo, TimeSpan> second) 
            {
                return second.Value.CompareTo(first.Value);
            });
            return list;
        }

        /// <summary>
        /// Returns a copy sorted by totalRunTime in descending order, leaving the input list
        /// untouched. List.Sort is not stable, so entries with equal totals may come out in any
        /// order, which affects which tied processes appear among the first five.
        /// </summary>
        private static List<LogInfo> SortList(List<LogInfo> data)
        {
            var list = new List<LogInfo>(data);
            list.Sort(delegate(LogInfo first, LogInfo second)
            {
                return second.totalRunTime.CompareTo(first.totalRunTime);
            });
            return list;
        }
    } //--class CollectIntelFileData
}
