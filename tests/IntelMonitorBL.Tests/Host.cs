/*
 * Gives each test its own temporary home folder and runs the example host program against it. The
 * constructor creates the folder with an empty IntelData subfolder, points VAIOCARE_HOME at it and
 * removes the current user's VAIO Care registry key, so every Host starts from the same state. Run
 * calls ExampleHost.Program.Main in the same process and returns what it printed. Report and
 * Metrics read that output and the metrics file back in a form tests can assert on. Dispose
 * deletes the whole folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace IntelMonitorBL.Tests
{
    /// <summary>A host folder of the test's own, with a fresh VAIO Care registry key; runs the example host on it.</summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format has no dashes, so every Host gets a new folder under the temp
        /// path.
        /// </summary>
        public readonly string Home = Path.Combine(Path.GetTempPath(), "intelmonitor-" + Guid.NewGuid().ToString("N"));

        public Host()
        {
            Directory.CreateDirectory(Path.Combine(Home, "IntelData"));
            // Environment variables are process-wide, so this points at the Host constructed most
            // recently.
            Environment.SetEnvironmentVariable("VAIOCARE_HOME", Home);
            // Passing false means no exception is thrown when the key does not exist yet.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\VAIO Care", false);
        }

        public string PathOf(string name)
        {
            return Path.Combine(Home, name);
        }

        public void Write(string name, string text)
        {
            // Creates any missing parent folders first, so names such as "EventLogs/System.xml" or
            // "Startup/mail.lnk" can be written directly.
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(name)));
            File.WriteAllText(PathOf(name), text);
        }

        public string Run(params string[] args)
        {
            // Console output is redirected into a StringWriter for the length of the call and
            // always restored in finally, even when Main throws or the exit-code assertion fails.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // A non-zero exit code fails the calling test here, before any output is looked
                // at.
                Assert.Equal(0, ExampleHost.Program.Main(args));
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>Runs "report DAYS"; Mono's named pipe listener may print lines of its own around the report.</summary>
        public XElement Report(int days)
        {
            // Singleline lets "." cross line breaks, and the greedy match spans from the first
            // opening tag to the last closing tag. If nothing matches, Value is empty and
            // XElement.Parse throws.
            return XElement.Parse(Regex.Match(Run("report", days.ToString()), "<Performance>.*</Performance>", RegexOptions.Singleline).Value);
        }

        public void WriteLog(string log, params string[] events)
        {
            Write("EventLogs/" + log + ".xml", "<Events>" + string.Concat(events) + "</Events>");
        }

        /// <summary>The metrics file's lines of a function, from their action on.</summary>
        public string[] Metrics(string function)
        {
            var file = PathOf("Metrics.txt");
            // Each metrics line is split on tabs, and field 2 is compared with the function.
            // Fields 3 onward are joined again, so a test sees "action\tvalue\t...". A missing
            // file gives no lines instead of an exception.
            return (File.Exists(file) ? File.ReadAllLines(file) : new string[0]).Select(line => line.Split('\t'))
                .Where(fields => fields[2] == function).Select(fields => string.Join("\t", fields.Skip(3))).ToArray();
        }

        /// <summary>
        /// Every start must prefix at least one line. Line order and extra lines are ignored.
        /// </summary>
        public static void Logged(string[] lines, params string[] starts)
        {
            foreach (var start in starts)
                Assert.Contains(lines, line => line.StartsWith(start));
        }

        public void Dispose()
        {
            // Deletes recursively. The environment variable and registry key are left as they are.
            Directory.Delete(Home, true);
        }
    }
}
