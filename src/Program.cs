using System;

namespace PowerEdgeMonitor
{
    /// <summary>
    /// One run: a scan of the configured backend handed to AlertManager, or --reset-state. The
    /// program is meant to be started every few minutes by Task Scheduler or cron.
    /// </summary>
    internal static class Program
    {
        internal static int Main(string[] args)
        {
            try
            {
                if (args.Length > 0 && args[0] == "--reset-state")
                {
                    Console.WriteLine("Removed " + AlertManager.ResetSavedState() + " state file(s).");
                    return 0;
                }
                Settings settings = new Settings();
                // The saved state is read before scanning, so a corrupt state.xml stops the run early.
                AlertManager alerts = new AlertManager(settings);
                ScanResult scan = settings.Get("Monitoring", "Backend", "OMSA").Equals("Redfish", StringComparison.OrdinalIgnoreCase)
                    ? RedfishCollector.Scan(settings)
                    : OmsaCollector.Scan();
                alerts.Process(scan);
                return 0;
            }
            catch (Exception ex)
            {
                Log.Write("Monitor run stopped: " + ex.Message, true);
                return 1;
            }
        }
    }
}
