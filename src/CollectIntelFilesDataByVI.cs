/*
 * Reads report files from the UpldReports folder under the Intel data folder, splits their
 * bracket-tagged sections with string searches, and logs each header field and data line through
 * MetricsController as a BaseMetricEntry. CollectInfoFromTdt picks .tdt files by profile name and
 * sends SCP and WIFI content to their own parsers, while every other profile goes through
 * RecordCommonTDTFile. That method splits the content into reports at each [VersionDate] marker
 * and hands each report to the FGND, THERM or battery parser. The section parsers pass their data
 * lines to RecordCommonTdtContent or RecordWifiContent, together with the serial number and the
 * start and end times read from the header. CollectInfoFromPlist does the same for .plist files,
 * reading a key=value header and then the process lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using VAIOCareToolkit.APIs;
using VAIOCare.Utilities.VCUtilities;
using VAIOCareToolkit.Metrics;

namespace IntelMonitorBL
{
    /// <summary>
    /// Holds no fields, so calls share no state. Each method builds its own entries and asks
    /// VCCommonFunc for the build version, which it uses as the Area of every entry.
    /// </summary>
    public class CollectIntelFilesDataByVI
    {
        #region Public Functions
        /// <summary>
        /// 读取TDT文件，获取相应信息
        /// </summary>
        /// <returns></returns>
        public bool CollectInfoFromTdt(String profileName)
        {
            // Stays false when the UpldReports folder does not exist, so a missing folder and a
            // parse failure give the same result.
            bool result = false;

            try
            {
            string logFolderPath = string.Format(@"{0}\UpldReports", VCPathManager.IntelDataFolderPath);
            if (Directory.Exists(logFolderPath))
            {
                // Only the folder itself is searched. The order in which matching files are
                // handled is whatever order Directory.GetFiles returns them in.
                string[] fileList = Directory.GetFiles(logFolderPath, "*.tdt");
                string strFileContent = string.Empty;
                foreach (string fileName in fileList)
                {
                    // The test runs against the full path, not only the file name. Any .tdt file
                    // whose path contains the profile text anywhere is taken, and several files
                    // can match one profile.
                    if (fileName.Contains(profileName))
                    {
                        //从TDT文件中获取数据信息
                        using (StreamReader sr = new StreamReader(fileName))
                        {
                            strFileContent = sr.ReadToEnd();
                        }

                        // The match is exact and case-sensitive. Only "SCP" and "WIFI" get their
                        // own parsers. Every other name, including FGND and THERM, goes through
                        // the common multi-report parser.
                        if (profileName.Equals("SCP"))
                        {
                            RecordSCPFile(strFileContent);
                        }
                        else if (profileName.Equals("WIFI"))
                        {
                            RecordWifiFile(strFileContent);
                        }
                        else
                        {
                            RecordCommonTDTFile(profileName, strFileContent);
                        }
                    }
                }
                // Set only after every matching file has been handled. An exception from any
                // parser skips the remaining files, and the catch below turns it into false.
                result = true;
            }
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }
        #endregion

        #region Base Functions for TDT File
        /// <summary>
        /// Reads the file header once and then splits the rest of the content into reports, each
        /// starting with a [VersionDate] marker. The first header value is passed to every report
        /// parser in their serialNum parameter.
        /// </summary>
        private void RecordCommonTDTFile(String profileName, String fileContent)
        {
            //变量初始化
            int pos = 0;
            string recordContent = fileContent;
            string record = string.Empty;
            string columnsName = string.Empty;
            string headerInfo = string.Empty;

            //记录TDT文件表头
            pos = recordContent.IndexOf(@"[VersionDate]", 1);
            // The header is taken as the text from [HeaderV5] up to the first [VersionDate] found
            // at or after index 1. A marker at index 0 is therefore not used as the header's end,
            // and a header placed after that marker is ignored.
            int headerPos = recordContent.IndexOf(@"[HeaderV5]");
            if (headerPos != -1 && pos != -1 && headerPos < pos)
            {
                headerInfo = recordContent.Substring(headerPos, pos - headerPos);
                string[] lines = headerInfo.Split('\n');
                if (lines.Length > 1)
                {
                    //第一行
                    string firstLine = lines[0].Split(']')[1];
                    // The first header line looks like "[HeaderV5]a,b,c". The text after the first
                    // ']' gives the column names, and the second line gives the matching values.
                    string[] columnName = firstLine.Split(',');
                    //第二行
                    string secondLine = lines[1];
                    string[] columnValue = secondLine.Split(',');

                    if (columnName.Length > 2)
                    {
                        // The first header value is kept as columnsName, and the FGND, THERM and
                        // battery parsers receive it as the serial number.
                        columnsName = columnValue[0];
                        string areaValue =  VCCommonFunc.Instance.GetBuildVersion();
                        //新版的TDT文件只有3个Header信息
                        for (int i = 0; i < 3; i++)
                        {
                            // Logs exactly the first three name/value pairs. The header must have
                            // more than two names, and the value line must have at least three
                            // entries, or the index throws and CollectInfoFromTdt returns false.
                            MetricsController.LogItem(ApplicationIDEnum.VAIOCareD, areaValue, profileName, "Header", columnName[i], new string[] { columnValue[i] });
                        }
                    }
                }
            }
            // Reports are cut off from the end. Take the text
            // "[HeaderV5]h\n[VersionDate]A\n[VersionDate]B\n". The last marker at 27 gives the
            // report "[VersionDate]B", with its final character dropped, and the content is cut
            // back to 27 characters. Next comes the report at 12, and then no marker is left.
            pos = recordContent.LastIndexOf(@"[VersionDate]");
            // The loop keeps going only while a marker sits after index 0. If a marker is left at
            // the very start of the remaining content, the loop ends without passing that text on.
            for (; pos > 0 && pos < recordContent.Length; pos = recordContent.LastIndexOf(@"[VersionDate]"))
            {
                //截取每份Report数据
                record = recordContent.Substring(pos, recordContent.Length - pos - 1);
                recordContent = recordContent.Substring(0, pos);

                //记录每份Report数据
                if (profileName.Equals("FGND"))
                {
                    // The profile name decides the parser. Any name other than FGND or THERM is
                    // treated as battery data.
                    RecordFgndExeInfo(profileName, record, columnsName);
                }
                else if (profileName.Equals("THERM"))
                {
                    RecordThermInfo(profileName, record, columnsName);
                }
                else
                {
                    RecordBattInfo(profileName, record, columnsName);
                }
            }
        }

        /// <summary>
        /// Logs one section of a report. The first line is the tagged section title, and every
        /// later line is one data row. All rows share the serial number, the time range and the
        /// title text.
        /// </summary>
        private void RecordCommonTdtContent(String profileName, String recordContent, string serialNum, DateTime dtStart, DateTime dtEnd)
        {
            string[] lines = recordContent.Split('\n');

            //版本信息
            string result = lines[0];
            // For "[FgndExeTime]x,y\r" this gives "x,y". The last character is removed, which for
            // CRLF text is the '\r' left after splitting on '\n', and then the text after the
            // first ']' is kept. A title line with no ']' makes the index throw.
            if (result.Length > 1)
            {
                result = result.Remove(result.Length - 1);
                result = result.Split(']')[1];
            }

            string areaValue =  VCCommonFunc.Instance.GetBuildVersion();
            BaseMetricEntry baseDataEntry = new BaseMetricEntry
            {
                NewApplicationID = "VAIO Care D",
                Area = areaValue,
                Function = profileName,
                Action = serialNum,
                Result = result,
                StartTicks = dtStart.Ticks,
                EndTicks = dtEnd.Ticks,
                AggregationType = AggregationType.None,
                Value = 1,
            };

            List<string> extensionList = new List<string>();
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Length > 1)
                {
                    string tempStr = lines[i].Remove(lines[i].Length - 1);
                    extensionList.Clear();
                    extensionList.Add(tempStr);
                    // The same entry object and the same list are changed and logged for each row.
                    // Only the extension key differs between the logged rows.
                    baseDataEntry.ExtensionKeys = extensionList;
                    MetricsController.LogItem(baseDataEntry, false);
                }
            }
        }
        #endregion

        #region Base Function for plist File
        /// <summary>
        /// 读取plist文件，并将其内容以数据打点的方式写到日志
        /// </summary>
        /// <returns></returns>
        public bool CollectInfoFromPlist()
        {
            // Stays false when the UpldReports folder is missing. The first exception stops the
            // loop and returns false.
            bool result = false;

            try
            {
            string logFolderPath = string.Format(@"{0}\UpldReports", VCPathManager.IntelDataFolderPath);
            if (Directory.Exists(logFolderPath))
            {
                // Every .plist file in the folder is read, with no filter on the file name.
                string[] fileList = Directory.GetFiles(logFolderPath, "*.plist");
                string strFileContent = string.Empty;
                foreach (string fileName in fileList)
                {
                    //从Plist文件中获取数据信息
                    using (StreamReader sr = new StreamReader(fileName))
                    {
                        strFileContent = sr.ReadToEnd();
                    }
                    
                    // Each file is parsed and logged right after it is read. strFileContent only
                    // holds the content of the current file.
                    RecordPlistFile(strFileContent);
                }
                result = true;
            }
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Splits a plist file at the first "&lt;/header&gt;" tag. The key=value header is parsed
        /// first because it supplies the columns text and the serial number that every process line
        /// is logged with.
        /// </summary>
        private void RecordPlistFile(string fileContent)
        {
            string headerContent = string.Empty;
            string processContent = string.Empty;

            //Plist 表头
            int index = fileContent.IndexOf(@"</header>");
            // "</header>" is 9 characters long. For a tag at index 100, the header is characters
            // 0–108, and the process part starts at 110, skipping one separator character, and
            // stops before the last character of the file. The length check keeps the second
            // substring length from going negative.
            if (index != -1 && fileContent.Length > (index + 10))
            {
                headerContent = fileContent.Substring(0, index + 9);
                processContent = fileContent.Substring(index + 10, fileContent.Length - index - 11);
            }
            //Plist表头每行的字段名
            string columnsName = string.Empty;
            //Plist表头中的SerialNum字段的值
            string serialNum = string.Empty;
            // Without the tag, both parts stay empty. Nothing is then logged from the header, but
            // the process step still logs one entry with an empty line.
            RecordPlistHeadInfo(headerContent,ref columnsName, ref serialNum);

            //Plist 进程
            RecordPlistProcessInfo(columnsName,serialNum, processContent);
            
        }

        /// <summary>
        /// 记录Plist文件的表头信息，并且获取columnsName和serialNum
        /// </summary>
        /// <param name="headContent"></param>
        /// <param name="columnsName"></param>
        /// <param name="serialNum"></param>
        private void RecordPlistHeadInfo(string headContent, ref string columnsName, ref string serialNum)
        { 
            // Each header line is split on '='. Lines are not trimmed, so a value can keep a
            // trailing '\r', and only the text between the first and second '=' counts as the
            // value.
            string[] headLines = headContent.Split('\n');
            string areaValue =  VCCommonFunc.Instance.GetBuildVersion();

            List<string> extensionList = new List<string>();
            BaseMetricEntry headInfo = new BaseMetricEntry
            {
                NewApplicationID = "VAIO Care D",
                Area = areaValue,
                Function = "plist",
                Action = "Header",
            };

            //统计Plist文件的表头信息
            foreach (string line in headLines)
            {
                string[] temp = line.Split('=');
                // Lines without '=' and the dailyHeader line are ignored.
                if (temp.Length > 1 && !(temp[0].Equals("dailyHeader")))
                {
                    if (temp[0].Equals("columns"))
                    {
                        // The columns value is only handed back to the caller and is not logged.
                        // The process entries use it as their Result.
                        columnsName = temp[1];
                    }
                    else if (temp[0].Equals("serialNum"))
                    {
                        serialNum = temp[1];

                        // The serialNum line is both handed back to the caller and logged like any
                        // other key, with the key as Result and the value as the single extension
                        // key.
                        headInfo.Result = temp[0];
                        extensionList.Clear();
                        extensionList.Add(temp[1]);
                        headInfo.ExtensionKeys = extensionList;
                        MetricsController.LogItem(headInfo, false);
                    }
                    else
                    {
                        headInfo.Result = temp[0];
                        extensionList.Clear();
                        extensionList.Add(temp[1]);
                        headInfo.ExtensionKeys = extensionList;
                        MetricsController.LogItem(headInfo, false);
                    }
                }
            }
        }

        /// <summary>
        /// 记录Plist文件中的具体进程信息
        /// </summary>
        private void RecordPlistProcessInfo(string columnsName, string serialNum, string processContent)
        {
            // Logs each process line with the serial number as Action and the column names as
            // Result. A time line sets the time range for the lines logged after it.
            string[] processLines = processContent.Split('\n');

            string processTimeStartStr = string.Empty;
            string processTimeEndStr = string.Empty;

            // These UtcNow values are never put into the entry. StartTicks and EndTicks are set
            // only when a time line is parsed, so lines logged before any time line keep the
            // entry's default ticks.
            DateTime processTimeStart = DateTime.UtcNow;
            DateTime processTimeEnd = DateTime.UtcNow;

            string areaValue =  VCCommonFunc.Instance.GetBuildVersion();

            List<string> extensionList = new List<string>();
            BaseMetricEntry processInfo = new BaseMetricEntry
            {
                NewApplicationID = "VAIO Care D",
                Area = areaValue,
                Function = "plist",
                Action = serialNum,
                Result = columnsName,
                AggregationType = AggregationType.None,
                Value = 1,
            };

            //获取每个进程的值
            foreach (string line in processLines)
            {
                //去除最后一行，是数据打点的桩
                if (line.Contains("/pList"))
                {
                    // This check must come before the "pList" test, because a closing line
                    // containing "/pList" also contains "pList".
                    continue;
                }
                //提取第一行数据打点的开始时间和结束时间
                else if (line.Contains("pList"))
                {
                    int index = line.IndexOf(":");
                    // The text after the first ':' is kept, without its last character. For
                    // "pList:a,b,c\r" this gives "a,b,c", and the first two parts become the start
                    // and end times.
                    string timeLine = line.Substring(index + 1, line.Length - index - 2);
                    if (!string.IsNullOrEmpty(timeLine))
                    {
                        string[] times = timeLine.Split(',');
                        // More than two comma parts are needed, although only the first two are
                        // read.
                        if (times.Length > 2)
                        {
                            processTimeStartStr = timeLine.Split(',')[0];
                            processTimeEndStr = timeLine.Split(',')[1];

                            // When parsing fails, TryParse sets the value to DateTime.MinValue, so
                            // the logged ticks become 0 rather than keeping the earlier time.
                            DateTime.TryParse(processTimeStartStr, out processTimeStart);
                            DateTime.TryParse(processTimeEndStr, out processTimeEnd);

                            processInfo.StartTicks = processTimeStart.Ticks;
                            processInfo.EndTicks = processTimeEnd.Ticks;
                        }
                    }
                }
                //进程每行数据上传
                else
                {
                    // Process lines are logged exactly as they are, without removing a last
                    // character, and empty lines are logged too.
                    extensionList.Clear();
                    extensionList.Add(line);
                    processInfo.ExtensionKeys = extensionList;
                    MetricsController.LogItem(processInfo, false);
                }
            }
        }

        #endregion

        #region Base Functions for SCP File
        //记录SCP文件的信息
        private void RecordSCPFile(String fileContent)
        {
            // Cuts an SCP file into its sections from the back, logs the version line and the
            // header fields, and then sends the S-, C- and P-state sections to their row loggers,
            // using the serial number and times from the header.
            string sState = string.Empty;
            string cState = string.Empty;
            string pState = string.Empty;
            string headerInfo = string.Empty;

            // Each section runs from its tag to the end of the remaining text, minus the last
            // character, and is then cut off. The cuts go in the order SStatesEvents,
            // PStateHistograms, CStateAverages, Header, which expects the file to hold them in
            // reverse order. A tag that appears after one already cut has gone with that section.
            int pos = fileContent.IndexOf(@"[SStatesEvents]");
            if (pos != -1 && pos < fileContent.Length)
            {
                sState = fileContent.Substring(pos, fileContent.Length - pos - 1);
                fileContent = fileContent.Substring(0, pos);
            }

            //记录处理器的P-状态（性能状态频率）
            pos = fileContent.IndexOf(@"[PStateHistograms]");
            if (pos != -1 && pos < fileContent.Length)
            {
                pState = fileContent.Substring(pos, fileContent.Length - pos - 1);
                fileContent = fileContent.Substring(0, pos);
            }

            //记录处理器的C-状态
            pos = fileContent.IndexOf(@"[CStateAverages]");
            if (pos != -1 && pos < fileContent.Length)
            {
                cState = fileContent.Substring(pos, fileContent.Length - pos - 1);
                fileContent = fileContent.Substring(0, pos);
            }

            pos = fileContent.IndexOf(@"[Header]");
            if (pos != -1 && pos < fileContent.Length)
            {
                headerInfo = fileContent.Substring(pos, fileContent.Length - pos - 1);
                fileContent = fileContent.Substring(0, pos);
            }

            //记录SCP文件的版本信息
            string[] lines = fileContent.Split('\n');
            if (lines.Length > 1)
            {
                string result = lines[1];
                if (result.Length > 1)
                {
                    result = result.Remove(result.Length - 1);
                }

                string areaValue =  VCCommonFunc.Instance.GetBuildVersion();
                BaseMetricEntry baseDataEntry = new BaseMetricEntry
                {
                    NewApplicationID = "VAIO Care D",
                    Area = areaValue,
                    Function = "SCP",
                    Action = "VersionDate",
                    Result = result,
                };
                MetricsController.LogItem(baseDataEntry, false);
            }

            //记录SCP文件表头信息
            string serialNum = string.Empty;
            string startTimeInfo = string.Empty;
            string endTimeInfo = string.Empty;
            DateTime dtStart = DateTime.UtcNow;
            DateTime dtEnd = DateTime.UtcNow;
            if (headerInfo != string.Empty && headerInfo != null)
            {
                string[] headerLines = headerInfo.Split('\n');
                if (headerLines.Length > 2)
                {
                    string columnName = headerLines[1].Remove(headerLines[1].Length - 1);
                    string columnValue = headerLines[2].Remove(headerLines[2].Length - 1);

                    string[] columnNames = columnName.Split(',');
                    string[] columnValues = columnValue.Split(',');

                    string areaValue =  VCCommonFunc.Instance.GetBuildVersion();
                    List<string> extensionList = new List<string>();
                    BaseMetricEntry baseDataEntry = new BaseMetricEntry
                    {
                        Area = areaValue,
                        NewApplicationID = "VAIO Care D",
                        Function = "SCP",
                        Action = "Header",
                    };
                    // All columns except the last two are logged. With the names "a,b,c,d", only a
                    // and b are logged, and values[2] and values[3] become the start and end
                    // times.
                    for (int i = 0; i < columnNames.Length-2; i++)
                    {
                        baseDataEntry.Result = columnNames[i];
                        extensionList.Clear();
                        extensionList.Add(columnValues[i]);
                        baseDataEntry.ExtensionKeys = extensionList;
                        MetricsController.LogItem(baseDataEntry, false);
                    }

                    // The first value becomes the Action of every state row logged below. With no
                    // header, the serial number stays empty and both times stay at the current UTC
                    // time.
                    serialNum = columnValues[0];
                    startTimeInfo = columnValues[columnValues.Length - 2];
                    endTimeInfo = columnValues[columnValues.Length - 1];

                    // A value that cannot be parsed gives DateTime.MinValue, which means 0 ticks
                    // in the state entries.
                    DateTime.TryParse(startTimeInfo, out dtStart);
                    DateTime.TryParse(endTimeInfo, out dtEnd);
                }
            }

            //S-State
            RecordSState(sState, serialNum, dtStart, dtEnd);

            //C-State
            RecordCPState(cState, serialNum, dtStart, dtEnd);

            //P-State
            RecordCPState(pState, serialNum, dtStart, dtEnd);
        }

        /// <summary>
        /// Logs each S-state event row, with a fixed description of the row's fields as the Result.
        /// </summary>
        private void RecordSState(string sState, string serialNum, DateTime start, DateTime end)
        {
            //从S-State Report中获取相应信息
            string[] lines = sState.Split('\n');
            string result = "Local DownTime,Local UpTime,UTC DownTimestamp(FileTime format),UTC UpTimestamp(FileTime format),DownType";
            string areaValue =  VCCommonFunc.Instance.GetBuildVersion();
            List<string> extensionList = new List<string>();
            BaseMetricEntry sStateBaseDataEntry = new BaseMetricEntry
            {
                NewApplicationID = "VAIO Care D",
                Area = areaValue,
                Function = "SCP",
                Action = serialNum,
                Result = result,
                AggregationType = AggregationType.None,
                StartTicks = start.Ticks,
                EndTicks = end.Ticks,
                Value = 1,
            };
            //第一行为表头信息，获得开始结束的数字
            for (int i = 1; i < lines.Length; i++)
            {
                string extension = lines[i];
                if (extension.Length > 1)
                {
                    extension = extension.Remove(extension.Length - 1);
                }
                extensionList.Clear();
                extensionList.Add(extension);
                sStateBaseDataEntry.ExtensionKeys = extensionList;

                MetricsController.LogItem(sStateBaseDataEntry, false);
            }
        }

        private void RecordCPState(string cpStateContent, string serialNum, DateTime start, DateTime end)
        {
            //从SCP PState和CState的内容中截取相应信息
            string[] lines = cpStateContent.Split('\n');

            string result1 = string.Empty;
            string result2 = string.Empty;
            if (lines.Length > 1)
            {
                // With fewer than two lines, the Result stays empty and the loop below logs
                // nothing.
                result1 = lines[1];
                if (result1.Length > 1)
                {
                    result1 = result1.Remove(result1.Length - 1);
                }
            }
            string areaValue =  VCCommonFunc.Instance.GetBuildVersion();
            List<string> extensionList = new List<string>();
            BaseMetricEntry cpStateBaseDataEntry = new BaseMetricEntry
            {
                NewApplicationID = "VAIO Care D",
                Area = areaValue,
                Function = "SCP",
                Action = serialNum,
                Result = result1,
                AggregationType = AggregationType.None,
                StartTicks = start.Ticks,
                EndTicks = end.Ticks,
                Value = 1,
            };
            //第一行为表头信息，获得开始结束的数字
            for (int i = 2; i < lines.Length; i++)
            {
                // As in RecordSState, every row is logged, even an empty one. Only rows longer
                // than one character lose their last character.
                result2 = lines[i];
                if (result2.Length > 1)
                {
                    result2 = result2.Remove(result2.Length - 1);
                }

                extensionList.Clear();
                extensionList.Add(result2);
                cpStateBaseDataEntry.ExtensionKeys = extensionList;
                MetricsController.LogItem(cpStateBaseDataEntry, false);
            }
        }
        #endregion

        #region Base Functions for Fgnd File
        /// <summary>
        /// Handles one FGND report. It logs the version line before [HeaderV5], reads the time
        /// range from the header, and then logs the window-size and run-time sections as two
        /// separate passes through RecordCommonTdtContent.
        /// </summary>
        private void RecordFgndExeInfo(String profileName, String fgndContent, string serialNum)
        {
            //从FGND Report中截取VersionDate信息
            int headerPos = fgndContent.IndexOf(@"[HeaderV5]");
            if (headerPos != -1 && headerPos < fgndContent.Length)
            {
                string versionDateContent = fgndContent.Substring(0, headerPos - 1);
                string[] lines = versionDateContent.Split('\n');

                string areaValue =  VCCommonFunc.Instance.GetBuildVersion();
                BaseMetricEntry baseDataEntry = new BaseMetricEntry
                {
                    NewApplicationID = "VAIO Care D",
                    Area = areaValue,
                    Function = profileName,
                    Action = "VersionDate",
                    Result = lines[1].Remove(lines[1].Length - 1),
                };
                MetricsController.LogItem(baseDataEntry, false);
            }

            int winSizePos = fgndContent.IndexOf(@"[FgndExeWinSize]");
            DateTime dtStart = DateTime.UtcNow;
            DateTime dtEnd = DateTime.UtcNow;
            //从Header信息中记录开始时间和结束时间
            if (winSizePos != -1 && winSizePos < fgndContent.Length)
            {
                string headerInfo = fgndContent.Substring(headerPos, winSizePos - headerPos);
                string headerTimeInfo = headerInfo.Split('\n')[1];

                DateTime.TryParse(headerTimeInfo.Split(',')[0], out dtStart);
                DateTime.TryParse(headerTimeInfo.Split(',')[1], out dtEnd);
            }

            //从Fgnd的Header"[FgndExeWinSize]"开始截取
            int exeTimePos = fgndContent.IndexOf(@"[FgndExeTime]");
            if (exeTimePos != -1 && exeTimePos < fgndContent.Length)
            {
                // The window-size section runs up to [FgndExeTime], so [FgndExeWinSize] must be
                // present and come first. The run-time section runs to the end of the report,
                // minus the last character.
                string fgndExeWinSizeContent = fgndContent.Substring(winSizePos, exeTimePos - winSizePos);
                string fgndExeTimeContent = fgndContent.Substring(exeTimePos, fgndContent.Length - exeTimePos - 1);

                RecordCommonTdtContent(profileName, fgndExeWinSizeContent, serialNum, dtStart, dtEnd);
                RecordCommonTdtContent(profileName, fgndExeTimeContent, serialNum, dtStart, dtEnd);
            }
        }
        #endregion

        #region Base Functions for Therm File
        /// <summary>
        /// Handles one THERM report. It logs the version line, reads the times from the header, and
        /// logs everything from [CoreTempOffsetData] to the end as one section.
        /// </summary>
        private void RecordThermInfo(String profileName, String thermContent, string serialNum)
        {
            //从Therm Report中截取VersionDate信息
            int headerPos = thermContent.IndexOf(@"[HeaderV5]");
            if (headerPos != -1 && headerPos < thermContent.Length)
            {
                string versionDateContent = thermContent.Substring(0, headerPos - 1);
                string[] lines = versionDateContent.Split('\n');

                string areaValue =  VCCommonFunc.Instance.GetBuildVersion();
                BaseMetricEntry baseDataEntry = new BaseMetricEntry
                {
                    NewApplicationID = "VAIO Care D",
                    Area = areaValue,
                    Function = profileName,
                    Action = "VersionDate",
                    Result = lines[1].Remove(lines[1].Length - 1),
                };
                MetricsController.LogItem(baseDataEntry, false);
            }

            int coreTempOffsetDataPos = thermContent.IndexOf(@"[CoreTempOffsetData]");
            DateTime dtStart = DateTime.UtcNow;
            DateTime dtEnd = DateTime.UtcNow;
            //从Header中记录开始时间和结束时间
            if (coreTempOffsetDataPos != -1 && headerPos < coreTempOffsetDataPos)
            {
                // The header is taken only when it comes before [CoreTempOffsetData]. Otherwise
                // both times stay at the current UTC time.
                string headerInfo = thermContent.Substring(headerPos, coreTempOffsetDataPos - headerPos);
                string headerTimeInfo = headerInfo.Split('\n')[1];

                DateTime.TryParse(headerTimeInfo.Split(',')[0], out dtStart);
                DateTime.TryParse(headerTimeInfo.Split(',')[1], out dtEnd);
            }

            //从Therm的Header"[CoreTempOffsetData]"开始截取
            if (coreTempOffsetDataPos != -1 && coreTempOffsetDataPos < thermContent.Length)
            {
                // Unlike the other section cuts, this one keeps the report's last character.
                // RecordCommonTdtContent removes a last character from each line anyway.
                string thermCoreTempOffsetContent = thermContent.Substring(coreTempOffsetDataPos, thermContent.Length - coreTempOffsetDataPos);
                RecordCommonTdtContent(profileName, thermCoreTempOffsetContent, serialNum, dtStart, dtEnd);
            }
        }
        #endregion

        #region Base Functions for Batt File
        /// <summary>
        /// Handles every profile that is not FGND or THERM. It logs the version line, reads the
        /// times from the header, and logs the cycle, charge/discharge and optional brightness
        /// sections.
        /// </summary>
        private void RecordBattInfo(String profileName, String battContent, String serialNum)
        {
            //从Batt Report中截取VersionDate信息
            int headerPos = battContent.IndexOf(@"[HeaderV5]");
            if (headerPos != -1 && headerPos < battContent.Length)
            {
                string versionDateContent = battContent.Substring(0, headerPos - 1);
                string[] lines = versionDateContent.Split('\n');

                string areaValue =  VCCommonFunc.Instance.GetBuildVersion();
                BaseMetricEntry baseDataEntry = new BaseMetricEntry
                {
                    NewApplicationID = "VAIO Care D",
                    Area = areaValue,
                    Function = profileName,
                    Action = "VersionDate",
                    Result = lines[1].Remove(lines[1].Length - 1),
                };
                MetricsController.LogItem(baseDataEntry, false);
            }

            int battCyclesPos = battContent.IndexOf(@"[Power-BattCycles]");
            DateTime dtStart = DateTime.UtcNow;
            DateTime dtEnd = DateTime.UtcNow;
            //从Header中记录开始时间和结束时间
            if (battCyclesPos != -1 && headerPos < battCyclesPos)
            {
                string headerInfo = battContent.Substring(headerPos, battCyclesPos - headerPos);
                string headerTimeInfo = headerInfo.Split('\n')[1];

                DateTime.TryParse(headerTimeInfo.Split(',')[0], out dtStart);
                DateTime.TryParse(headerTimeInfo.Split(',')[1], out dtEnd);
            }

            int systemChargeDischargePos = battContent.IndexOf(@"[SystemChargeDischarge]");
            // The cycle section spans from [Power-BattCycles] up to [SystemChargeDischarge]. It is
            // logged only when both tags are found in that order.
            if (systemChargeDischargePos != -1 && battCyclesPos < systemChargeDischargePos)
            {
                string battCyclesContent = battContent.Substring(battCyclesPos, systemChargeDischargePos - battCyclesPos);
                RecordCommonTdtContent(profileName, battCyclesContent, serialNum, dtStart, dtEnd);
            }

            int brightnessPos = battContent.IndexOf(@"[Brightness]");
            //只有Vaio才有Brightness信息，故需要设置条件判断
            if (brightnessPos != -1 && systemChargeDischargePos < brightnessPos)
            {
                // When [Brightness] follows it, the charge/discharge section ends at that tag, and
                // the brightness section runs to the end of the report, minus the last character.
                string systemChargeDischargeContent = battContent.Substring(systemChargeDischargePos, brightnessPos - systemChargeDischargePos);
                RecordCommonTdtContent(profileName, systemChargeDischargeContent, serialNum, dtStart, dtEnd);

                string brightnessContent = battContent.Substring(brightnessPos, battContent.Length - brightnessPos - 1);
                RecordCommonTdtContent(profileName, brightnessContent, serialNum, dtStart, dtEnd);
            }
            else if (systemChargeDischargePos != -1)
            {
                // Without a usable [Brightness] tag, the charge/discharge section runs to the end
                // of the report, minus the last character.
                string systemChargeDischargeContent = battContent.Substring(systemChargeDischargePos, battContent.Length - systemChargeDischargePos - 1);
                RecordCommonTdtContent(profileName, systemChargeDischargeContent, serialNum, dtStart, dtEnd);
            }
        }
        #endregion

        #region Base Function for WIFI TDT File
        /// <summary>
        /// Splits the WIFI content into reports at each [VersionDate] marker, working back from the
        /// last one, and parses each report.
        /// </summary>
        private void RecordWifiFile(String fileContent)
        {
            //变量初始化
            int pos = 0;
            string recordContent = fileContent;
            string record = string.Empty;

            //截取每份Report数据
            pos = recordContent.LastIndexOf(@"[VersionDate]");
            // Unlike the common parser, this loop checks against -1, so a report starting at index
            // 0 is processed too. Each report drops the last character of the remaining text.
            for (; pos != -1 && pos < recordContent.Length; pos = recordContent.LastIndexOf(@"[VersionDate]"))
            {
                //截取每份Report数据
                record = recordContent.Substring(pos, recordContent.Length - pos - 1);
                recordContent = recordContent.Substring(0, pos);

                //记录每份Report数据
                RecordWifiInfo(record);
            }
        }

        /// <summary>
        /// Logs the version line, the first three header fields and the time range. It then logs
        /// each known section between two tags, in the order the tags are expected in the file.
        /// </summary>
        private void RecordWifiInfo(String wifiContent)
        {
            //从Wifi Report中截取VersionDate信息
            int headerPos = wifiContent.IndexOf(@"[HeaderV5]");
            if (headerPos != -1 && headerPos < wifiContent.Length)
            {
                string versionDateContent = wifiContent.Substring(0, headerPos - 1);
                string[] lines = versionDateContent.Split('\n');

                string areaValue =  VCCommonFunc.Instance.GetBuildVersion();
                BaseMetricEntry baseDataEntry = new BaseMetricEntry
                {
                    NewApplicationID = "VAIO Care D",
                    Area = areaValue,
                    Function = "WIFI",
                    Action = "VersionDate",
                    Result = lines[1].Remove(lines[1].Length - 1),
                };
                MetricsController.LogItem(baseDataEntry, false);
            }

            string serialNum = string.Empty;
            string headerInfo = string.Empty;
            DateTime dtStart = DateTime.UtcNow;
            DateTime dtEnd = DateTime.UtcNow;

            //从Header中记录开始时间和结束时间
            int wifiStatesPos = wifiContent.IndexOf(@"[WifiStates]");
            // The header ends at [WifiStates]. When that tag is missing, the serial number stays
            // empty and the times stay at the current UTC time.
            if (wifiStatesPos != -1 && headerPos < wifiStatesPos)
            {
                headerInfo = wifiContent.Substring(headerPos, wifiStatesPos - headerPos);
                string[] headerLines = headerInfo.Split('\n');
                if (headerLines.Length > 1 && headerLines[0].Length > 1 && headerLines[1].Length > 1)
                { 
                    //第一行
                    string firstLine = headerLines[0].Remove(headerLines[0].Length-1).Split(']')[1];
                    string[] columnName = firstLine.Split(',');
                    //第二行
                    string secondLine = headerLines[1].Remove(headerLines[1].Length-1);
                    string[] columnValue = secondLine.Split(',');

                    // More than two names are needed for the serial number and the three logged
                    // header pairs. The value line must have at least three entries.
                    if (columnName.Length > 2)
                    {
                        serialNum = columnValue[0];

                        string areaValue =  VCCommonFunc.Instance.GetBuildVersion();
                        List<string> extensionList= new List<string>();
                        BaseMetricEntry headerInfoEntry = new BaseMetricEntry
                        {
                            Area = areaValue,
                            NewApplicationID = "VAIO Care D",
                            Function = "WIFI",
                            Action = "Header",
                        };
                        //新版的TDT文件只有3个Header信息
                        for (int i = 0; i < 3; i++)
                        {
                            headerInfoEntry.Result = columnName[i];
                            extensionList.Clear();
                            extensionList.Add(columnValue[i]);
                            headerInfoEntry.ExtensionKeys = extensionList;
                            MetricsController.LogItem(headerInfoEntry, false);
                        }
                    }

                    // With five or more names, for example "a,b,c,d,e", values[3] and values[4]
                    // are parsed as the start and end times. Otherwise the times stay at the
                    // current UTC time.
                    if (columnName.Length > 4)
                    {
                        DateTime.TryParse(columnValue[3], out dtStart);
                        DateTime.TryParse(columnValue[4], out dtEnd);
                    }
                }
            }

            //WifiStateTransit
            int wifiStateTransitPos = wifiContent.IndexOf(@"[WifiStateTransit]");
            if (wifiStateTransitPos != -1 && wifiStatesPos != -1 && wifiStatesPos < wifiStateTransitPos)
            {
                // Each block runs from the previous tag up to this one, so the text stored under a
                // name is actually the section of the tag before it. Here it is the [WifiStates]
                // section. Every block needs the tag before it, so one missing tag stops all the
                // blocks after it until WifiLocales.
                string wifiStateTransit = wifiContent.Substring(wifiStatesPos, wifiStateTransitPos - wifiStatesPos);
                RecordWifiContent(wifiStateTransit, serialNum, dtStart, dtEnd);
            }

            //WifiConnected
            int wifiConnectedPos = wifiContent.IndexOf(@"[WifiConnected]");
            if (wifiConnectedPos != -1 && wifiStateTransitPos != -1 && wifiStateTransitPos < wifiConnectedPos)
            {
                string wifiConnected = wifiContent.Substring(wifiStateTransitPos, wifiConnectedPos - wifiStateTransitPos);
                RecordWifiContent(wifiConnected, serialNum, dtStart, dtEnd);
            }

            //WifiErrors
            int wifiErrorsPos = wifiContent.IndexOf(@"[WifiErrors]");
            if (wifiErrorsPos != -1 && wifiConnectedPos != -1 && wifiConnectedPos < wifiErrorsPos)
            {
                string wifiErrors = wifiContent.Substring(wifiConnectedPos, wifiErrorsPos - wifiConnectedPos);
                RecordWifiContent(wifiErrors, serialNum, dtStart, dtEnd);
            }

            //WifiAccessPoints
            int wifiAccessPointsPos = wifiContent.IndexOf(@"[WifiAccessPoints]");
            if (wifiAccessPointsPos != -1 && wifiErrorsPos != -1 && wifiErrorsPos < wifiAccessPointsPos)
            {
                string wifiAccessPoints = wifiContent.Substring(wifiErrorsPos, wifiAccessPointsPos - wifiErrorsPos);
                RecordWifiContent(wifiAccessPoints, serialNum, dtStart, dtEnd);
            }

            //WifiRss
            int wifiRssPos = wifiContent.IndexOf(@"[WifiRss]");
            if (wifiRssPos != -1 && wifiAccessPointsPos != -1 && wifiAccessPointsPos < wifiRssPos)
            {
                string wifiRss = wifiContent.Substring(wifiAccessPointsPos, wifiRssPos - wifiAccessPointsPos);
                RecordWifiContent(wifiRss, serialNum, dtStart, dtEnd);
            }

            //WifiChannel
            int wifiChannelPos = wifiContent.IndexOf(@"[WifiChannel]");
            if (wifiChannelPos != -1 && wifiRssPos != -1 && wifiRssPos < wifiChannelPos)
            {
                string wifiChannel = wifiContent.Substring(wifiRssPos, wifiChannelPos - wifiRssPos);
                RecordWifiContent(wifiChannel, serialNum, dtStart, dtEnd);
            }

            //WifiLocales
            int wifiLocalesPos = wifiContent.IndexOf(@"[WifiLocales]");
            // This block does not need [WifiChannel]. When that tag is missing, -1 passes the
            // comparison, the WifiChannel section is skipped, and the [WifiLocales] section to the
            // end is still logged.
            if (wifiLocalesPos != -1 && wifiChannelPos < wifiLocalesPos)
            {
                //WifiLocales
                if (wifiChannelPos != -1)
                {
                    string wifiLocales = wifiContent.Substring(wifiChannelPos, wifiLocalesPos - wifiChannelPos);
                    RecordWifiContent(wifiLocales, serialNum, dtStart, dtEnd);
                }

                if (wifiLocalesPos < wifiContent.Length)
                {
                    // The final section runs from [WifiLocales] to the end of the report, minus
                    // its last character.
                    string wifiLocale = wifiContent.Substring(wifiLocalesPos, wifiContent.Length - wifiLocalesPos - 1);
                    RecordWifiContent(wifiLocale, serialNum, dtStart, dtEnd);
                }
            }
        }

        /// <summary>
        /// Works like RecordCommonTdtContent but with Function "WIFI". The section title becomes
        /// the Result, and each data line longer than one character is logged once.
        /// </summary>
        private void RecordWifiContent(string recordContent, string serialNum, DateTime dtStart, DateTime dtEnd)
        {
            string[] lines = recordContent.Split('\n');

            string result = lines[0];
            if (result.Length > 1)
            {
                result = result.Remove(result.Length - 1);
                // For "[WifiRss]x,y\r", the title becomes "x,y". When there is no ']', IndexOf
                // returns -1 and the whole trimmed line is kept, so no exception is thrown.
                int pos = result.IndexOf("]");
                result = result.Substring(pos + 1, result.Length - pos - 1);
            }

            string areaValue =  VCCommonFunc.Instance.GetBuildVersion();
            List<string> extensionList = new List<string>();
            BaseMetricEntry baseDataEntry = new BaseMetricEntry
            {
                NewApplicationID = "VAIO Care D",
                Area = areaValue,
                Function = "WIFI",
                Action = serialNum,
                Result = result,
                StartTicks = dtStart.Ticks,
                EndTicks = dtEnd.Ticks,
                AggregationType = AggregationType.None,
                Value = 1
            };
            // Rows start after the title line. Empty lines and lines holding only '\r' are
            // skipped, and each logged row has its last character removed.
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Length > 1)
                {
                    string tempStr = lines[i].Remove(lines[i].Length - 1);
                    extensionList.Clear();
                    extensionList.Add(tempStr);
                    baseDataEntry.ExtensionKeys = extensionList;

                    MetricsController.LogItem(baseDataEntry, false);
                }
            }
        }
        #endregion
    }
}
