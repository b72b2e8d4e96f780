using System.Collections.Generic;

namespace PowerEdgeMonitor
{
    internal sealed class Fault
    {
        public string Key { get; set; }
        // "Critical" or "Warning".
        public string Severity { get; set; }
        public string Detail { get; set; }
    }

    /// <summary>
    /// What one collector run found. A collector sets Complete to false when any part of the
    /// hardware could not be read, so AlertManager keeps the alarms it could not confirm.
    /// </summary>
    internal sealed class ScanResult
    {
        public List<Fault> Faults { get; } = new List<Fault>();
        public List<string> Information { get; } = new List<string>();
        public List<string> Diagnostics { get; } = new List<string>();
        public bool Complete { get; set; } = true;
    }
}
