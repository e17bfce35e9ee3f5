// Stand-in for the VAIO Care host's metrics (VAIOCareToolkit.Metrics): each logged item becomes one line of the
// metrics file Metrics.txt in the host folder, its fields separated by tabs, with tabs and line breaks left out of
// them (see the README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using VAIOCareToolkit.APIs;

namespace VAIOCareToolkit.Metrics
{
    public enum ApplicationIDEnum
    {
        Default,
        VAIO_Care_D,
        VAIOCareD
    }

    public static class MetricsController
    {
        private static readonly List<string> Pending = new List<string>();

        /// <summary>Logs an item; it reaches the metrics file now, or with the next update when updateFile is false.</summary>
        public static void LogItem(BaseMetricEntry entry, bool updateFile = true)
        {
            lock (Pending)
            {
                var fields = new object[]
                {
                    entry.NewApplicationID ?? ApplicationName(ApplicationIDEnum.Default), entry.Area, entry.Function, entry.Action, entry.Result,
                    string.Join("|", entry.ExtensionKeys ?? new List<string>()), entry.Value, entry.AggregationType, Date(entry.StartTicks),
                    Date(entry.EndTicks), entry.ResolutionInSeconds
                };
                Pending.Add(string.Join("\t", fields.Select(field => Regex.Replace(Convert.ToString(field), "[\t\r\n]", ""))));
            }
            if (updateFile)
                UpdateMetricsFile();
        }

        public static void LogItem(string area, string function, string action, params string[] extensionKeys)
        {
            LogItem(ApplicationIDEnum.Default, area, function, action, null, extensionKeys);
        }

        public static void LogItem(ApplicationIDEnum applicationId, string area, string function, string action, string result, params string[] extensionKeys)
        {
            LogItem(new BaseMetricEntry
            {
                NewApplicationID = ApplicationName(applicationId),
                Area = area,
                Function = function,
                Action = action,
                Result = result,
                ExtensionKeys = extensionKeys.ToList(),
                Value = 1
            });
        }

        internal static void UpdateMetricsFile()
        {
            lock (Pending)
            {
                File.AppendAllLines(HostFolder.PathOf("Metrics.txt"), Pending);
                Pending.Clear();
            }
        }

        private static string ApplicationName(ApplicationIDEnum applicationId)
        {
            return applicationId == ApplicationIDEnum.Default ? "VAIO Care" : "VAIO Care D";
        }

        private static string Date(long ticks)
        {
            return new DateTime(ticks).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }

    public interface IMetricsLog
    {
        void UpdateMetricsFile();
    }

    internal class MetricsLog : IMetricsLog
    {
        public void UpdateMetricsFile()
        {
            MetricsController.UpdateMetricsFile();
        }
    }

    public static class MetricsUtility
    {
        public static readonly CultureInfo USCulture = new CultureInfo("en-US");

        public static string FormatDate(DateTime date)
        {
            return date.ToString("yyyy/MM/dd", USCulture);
        }
    }
}
