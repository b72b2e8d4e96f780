/*
 * Runs omreport once for each of eight chassis and storage reports, splits each text output into
 * items of field/value pairs, and turns every item whose Status is not Ok into a Fault keyed by
 * report and item name. Run starts the process and either returns its standard output or throws on
 * a nonzero exit. Scan catches that per report, so a failure marks the result incomplete and adds
 * a diagnostic while the remaining reports are still read. Items only parses and knows nothing of
 * statuses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace PowerEdgeMonitor
{
    /// <summary>
    /// Reads hardware health from Dell OpenManage's omreport command, one report at a time.
    /// </summary>
    internal static class OmsaCollector
    {
        /// <summary>
        /// Each entry is passed to omreport as its argument string and becomes the prefix of every
        /// fault key, as in "chassis fans/Fan1".
        /// </summary>
        static readonly string[] Reports =
        {
            "chassis batteries", "chassis fans", "chassis temps", "chassis volts",
            "chassis pwrsupplies", "chassis memory", "chassis processors", "storage vdisk"
        };

        public static ScanResult Scan()
        {
            ScanResult result = new ScanResult();
            int read = 0;
            foreach (string report in Reports)
            {
                string output;
                try
                {
                    output = Run(report);
                }
                catch (Exception ex)
                {
                    // One unreadable report leaves the scan incomplete, but the others are still read.
                    result.Complete = false;
                    result.Diagnostics.Add("omreport " + report + ": " + ex.Message);
                    continue;
                }
                foreach (Dictionary<string, string> item in Items(output))
                {
                    // Counts every parsed item for the summary line, including healthy ones and
                    // those without a Status field.
                    read++;
                    string status;
                    // Items without Status are skipped. Key lookups ignore case through the
                    // dictionary, and the status comparison ignores case too, so "OK" also counts
                    // as healthy.
                    if (!item.TryGetValue("Status", out status) || status.Equals("Ok", StringComparison.OrdinalIgnoreCase)) continue;
                    string name, value;
                    // Names are looked up in this order: Probe Name, Name, Index, then ID. Every
                    // item begins at an Index or ID line, so when Index is absent ID is present
                    // and the indexer cannot throw.
                    if (!item.TryGetValue("Probe Name", out name) && !item.TryGetValue("Name", out name) && !item.TryGetValue("Index", out name))
                        name = item["ID"];
                    string detail = name + ": " + status;
                    // Example: under "chassis fans", an item with Index 0, Status Failed, Name
                    // Fan1 and State Stopped gives key "chassis fans/Fan1" and detail "Fan1:
                    // Failed, Stopped". Its severity is Critical because Failed is not
                    // Non-Critical.
                    if (item.TryGetValue("Reading", out value) || item.TryGetValue("State", out value)) detail += ", " + value;
                    result.Faults.Add(new Fault
                    {
                        Key = report + "/" + name,
                        Severity = status.Equals("Non-Critical", StringComparison.OrdinalIgnoreCase) ? "Warning" : "Critical",
                        Detail = detail
                    });
                }
            }
            result.Information.Add("omreport: " + read + " items read");
            return result;
        }

        static string Run(string report)
        {
            ProcessStartInfo start = new ProcessStartInfo("omreport", report)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                // Standard error is read alongside, so a full pipe on either side cannot stall omreport.
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A nonzero exit becomes an exception whose message carries the trimmed standard
                // error, and Scan copies that message into its diagnostic.
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("exit code " + process.ExitCode + ": " + error.Result.Trim());
                return output;
            }
        }

        /// <summary>
        /// Splits omreport's "Field : Value" lines into items; each item starts at an Index or ID
        /// line, and lines before the first one (report headings, overall health) are skipped.
        /// </summary>
        static List<Dictionary<string, string>> Items(string output)
        {
            List<Dictionary<string, string>> items = new List<Dictionary<string, string>>();
            Dictionary<string, string> item = null;
            foreach (string line in output.Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon < 0) continue;
                string field = line.Substring(0, colon).Trim();
                if (field == "Index" || field == "ID")
                {
                    item = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    items.Add(item);
                }
                // Splitting at the first colon keeps any later colons in the value. Trim also
                // drops the carriage return left by splitting on \n alone, and a repeated field
                // overwrites its earlier value.
                if (item != null) item[field] = line.Substring(colon + 1).Trim();
            }
            return items;
        }
    }
}
