/*
 * Exercises the monitor end to end: the omreport collector through PATH, the Redfish collector
 * against an in-process HTTP listener, AlertManager's alert, escalation, recovery, filtering and
 * retry rules, MailSender's recipient and subject handling, and the fallbacks in Settings. Each
 * test gets a fresh netDumbster SMTP server and rewrites settings.ini to point at it. It then
 * checks what arrived through Mail or what was saved through State. Process builds a new
 * AlertManager per scan, so consecutive scans behave like consecutive program runs that share only
 * state.xml.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;
using netDumbster.smtp;
using Xunit;

// The tests share one settings.ini and state.xml, because AlertManager fixes its state path once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PowerEdgeMonitor.Tests
{
    public sealed class MonitorTests : IDisposable
    {
        static readonly string StatePath;
        /// <summary>
        /// xUnit creates a new instance per test, so each test starts its own server on a free
        /// port. Configure writes that port into settings.ini, and Dispose stops the server.
        /// </summary>
        readonly SimpleSmtpServer smtp = SimpleSmtpServer.Start();

        /// <summary>
        /// Runs once before any test. Afterwards settings.ini, state.xml and monitor.log all live
        /// in one temp directory that persists across tests.
        /// </summary>
        static MonitorTests()
        {
            Settings.DirectoryPath = Path.Combine(Path.GetTempPath(), "PowerEdgeMonitor.Tests");
            StatePath = Path.Combine(Settings.DirectoryPath, "state.xml");
            Directory.CreateDirectory(Settings.DirectoryPath);
            // The omreport stand-in is found on PATH, as the real command would be.
            string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
            // The stubs directory, resolved from the test output directory, goes first on PATH, so
            // the omreport started by Run is found there before any other.
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public MonitorTests()
        {
            // Each test starts after AlertManager.ResetSavedState, with only the default settings
            // lines written.
            AlertManager.ResetSavedState();
            Configure();
        }

        public void Dispose()
        {
            smtp.Stop();
        }

        // Writes settings.ini: mail to this test's SMTP server, then the lines given, which win.
        Settings Configure(params string[] lines)
        {
            File.WriteAllLines(Path.Combine(Settings.DirectoryPath, "settings.ini"), new[]
            {
                "[SMTP]", "Server=127.0.0.1", "Port=" + smtp.Configuration.Port, "Security=NONE",
                "Authentication=false", "From=monitor@example.com", "To=ops@example.com"
            }.Concat(lines));
            // The Settings object is created after the write, so it sees the lines just written.
            return new Settings();
        }

        // Each fault is "key=Severity"; an incomplete scan carries one diagnostic.
        static ScanResult Scan(bool complete, params string[] faults)
        {
            ScanResult scan = new ScanResult { Complete = complete };
            // This text is what the collection-failure mail is later expected to quote.
            if (!complete) scan.Diagnostics.Add("omreport chassis fans: exit code 1");
            foreach (string[] fault in faults.Select(f => f.Split('=')))
                scan.Faults.Add(new Fault { Key = fault[0], Severity = fault[1], Detail = fault[0] + " bad" });
            return scan;
        }

        static void Process(params ScanResult[] scans)
        {
            // A new AlertManager and Settings per scan mean every scan is handled like a separate
            // run that reloads state.xml.
            foreach (ScanResult scan in scans) new AlertManager(new Settings()).Process(scan);
        }

        // Subject and body of each mail received since the last call.
        string[] Mail()
        {
            // Subject and first body part are joined so that one Contains can check both. Clearing
            // afterwards makes the next call see only new mail.
            string[] mail = smtp.ReceivedEmail.Select(m => m.Subject + "\n" + m.MessageParts[0].BodyData).ToArray();
            smtp.ClearReceivedEmail();
            return mail;
        }

        static StateData State()
        {
            using (FileStream file = File.OpenRead(StatePath))
                return (StateData)new XmlSerializer(typeof(StateData)).Deserialize(file);
        }

        [Fact]
        public void OmsaRunMailsEachNewFault()
        {
            // Default settings run omreport through PATH. The two mails expected are the CMOS
            // battery at Critical and Fan1 at Warning.
            Assert.Equal(0, Program.Main(new string[0]));
            string[] mail = Mail();
            Assert.Equal(2, mail.Length);
            Assert.Contains(mail, m => m.Contains("Check: chassis batteries/System Board CMOS Battery") && m.Contains("Severity: Critical"));
            Assert.Contains(mail, m => m.Contains("Check: chassis fans/System Board Fan1 RPM") && m.Contains("Severity: Warning"));
            Assert.All(mail, m => Assert.Contains("NEW HARDWARE FAULT", m));
        }

        [Fact]
        public void OmsaReportThatFailsLeavesTheScanIncomplete()
        {
            string data = Path.Combine(Settings.DirectoryPath, "omsa");
            Directory.CreateDirectory(data);
            // The "Fans" heading has no colon and is skipped. Failed is not Non-Critical, so the
            // fan is rated Critical.
            File.WriteAllText(Path.Combine(data, "chassis_fans.txt"), "Fans\nIndex : 0\nStatus : Failed\nName : Fan1\nState : Stopped\n");
            // With only chassis_fans.txt in OMREPORT_DATA, the other seven of the eight reports
            // exit with code 1, giving seven diagnostics. The variable is cleared afterwards so
            // later tests see the default output.
            Environment.SetEnvironmentVariable("OMREPORT_DATA", data);
            ScanResult scan = OmsaCollector.Scan();
            Environment.SetEnvironmentVariable("OMREPORT_DATA", null);
            Assert.False(scan.Complete);
            Assert.Equal(7, scan.Diagnostics.Count);
            Assert.Contains("omreport chassis batteries: exit code 1: Error! Invalid command: chassis batteries", scan.Diagnostics);
            Fault fault = Assert.Single(scan.Faults);
            Assert.Equal(("chassis fans/Fan1", "Critical", "Fan1: Failed, Stopped"), (fault.Key, fault.Severity, fault.Detail));
        }

        [Fact]
        public void RedfishRunMailsWarningAndCriticalItemsAndFailsWhenUnreachable()
        {
            // Binding to port 0 lets the operating system pick a free port, which is released at
            // once for the HttpListener to claim.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The trailing slash checks that the collector trims it before appending resource
            // paths.
            Configure("[Monitoring]", "Backend=redfish", "[Redfish]", "Url=" + url + "/");
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(url + "/redfish/v1/");
                listener.Start();
                Task.Run(() =>
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        string path = context.Request.Url.AbsolutePath;
                        // System reports OK and yields nothing. Fan1A is named by its MemberId,
                        // and the Power redundancy entry has no name, so it takes its holder,
                        // Redundancy.
                        string json = path.EndsWith("/Thermal") ? "{\"Fans\":[{\"MemberId\":\"Fan1A\",\"Status\":{\"Health\":\"Warning\"}}]}"
                            : path.EndsWith("/Power") ? "{\"Redundancy\":[{\"Status\":{\"Health\":\"Critical\"}}]}"
                            : "{\"Name\":\"System\",\"Status\":{\"Health\":\"OK\"}}";
                        context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(json));
                        context.Response.Close();
                    }
                });
                Assert.Equal(0, Program.Main(new string[0]));
            }
            string[] mail = Mail();
            Assert.Equal(2, mail.Length);
            Assert.Contains(mail, m => m.Contains("Check: redfish/Thermal/Fan1A") && m.Contains("Severity: Warning"));
            Assert.Contains(mail, m => m.Contains("Check: redfish/Power/Redundancy") && m.Contains("Severity: Critical"));

            // The listener is disposed by now, so every resource fails. The only mail is the
            // collection failure, and the incomplete scan does not recover the two Redfish alarms.
            Assert.Equal(0, Program.Main(new string[0]));
            string failure = Assert.Single(Mail());
            Assert.Contains("Check: monitor/collection-failure", failure);
            Assert.Contains("Redfish /redfish/v1/Systems/System.Embedded.1: ", failure);
        }

        [Fact]
        public void FaultMailsOnceThenOnEscalationThenOnRecovery()
        {
            Process(Scan(true, "chassis fans/Fan1=Warning"));
            Assert.Contains("NEW HARDWARE FAULT", Assert.Single(Mail()));
            // The same fault at the same severity sends nothing on a second run.
            Process(Scan(true, "chassis fans/Fan1=Warning"));
            Assert.Empty(Mail());
            // Raising Fan1 from Warning to Critical mails an escalation rather than a new fault.
            Process(Scan(true, "chassis fans/Fan1=Critical"));
            Assert.Contains("HARDWARE FAULT ESCALATED", Assert.Single(Mail()));
            // A complete scan without Fan1 clears it and mails a recovery that names its key.
            Process(Scan(true));
            string recovered = Assert.Single(Mail());
            Assert.Contains("RECOVERED", recovered);
            Assert.Contains("Check: chassis fans/Fan1", recovered);
        }

        [Fact]
        public void FiltersAndRepeatsFollowTheMonitoringSettings()
        {
            // AlertOnWarning=no drops Fan1 entirely, and SuppressDuplicateAlerts=false makes the
            // repeated Inlet fault mail again as DETECTED. SendRecoveryEmail=false keeps the later
            // empty scan silent.
            Configure("[Monitoring]", "AlertOnWarning=no", "SuppressDuplicateAlerts=false", "SendRecoveryEmail=false");
            Process(Scan(true, "chassis fans/Fan1=Warning", "chassis temps/Inlet=Critical"), Scan(true, "chassis fans/Fan1=Warning", "chassis temps/Inlet=Critical"));
            string[] mail = Mail();
            Assert.Equal(2, mail.Length);
            Assert.Contains(mail, m => m.Contains("NEW HARDWARE FAULT"));
            Assert.Contains(mail, m => m.Contains("HARDWARE FAULT DETECTED"));
            Assert.All(mail, m => Assert.Contains("Check: chassis temps/Inlet", m));
            Process(Scan(true));
            Assert.Empty(Mail());
        }

        [Fact]
        public void IncompleteScanRaisesCollectionFailureOnceAndKeepsOtherAlarms()
        {
            Process(Scan(true, "chassis fans/Fan1=Warning"));
            Mail();
            // The incomplete scan raises the monitor/collection-failure alarm once, quoting the
            // diagnostic, and a second incomplete scan stays silent.
            Process(Scan(false));
            string failure = Assert.Single(Mail());
            Assert.Contains("Check: monitor/collection-failure", failure);
            Assert.Contains("Hardware collection incomplete: omreport chassis fans: exit code 1", failure);
            Process(Scan(false));
            Assert.Empty(Mail());
            // Fan1 is still alarmed, so only the collection alarm clears.
            Process(Scan(true, "chassis fans/Fan1=Warning"));
            string recovered = Assert.Single(Mail());
            Assert.Contains("RECOVERED", recovered);
            Assert.Contains("Check: monitor/collection-failure", recovered);
        }

        [Fact]
        public void RedfishBackendClearsOnlyRedfishAlarms()
        {
            // With Backend=Redfish, a complete scan clears only keys starting with redfish/, so
            // the omreport Fan1 alarm stays as the one active entry.
            Configure("[Monitoring]", "Backend=Redfish");
            Process(Scan(true, "chassis fans/Fan1=Warning", "redfish/Thermal/Fan1A=Warning"));
            Assert.Equal(2, Mail().Length);
            Process(Scan(true));
            string recovered = Assert.Single(Mail());
            Assert.Contains("Check: redfish/Thermal/Fan1A", recovered);
            Assert.Contains("chassis fans/Fan1", State().Active.Single().Key);
        }

        [Fact]
        public void UndeliveredMailWaitsInTheQueueAndIsDroppedWhenItsFaultClears()
        {
            // Nothing listens on port 1, so the send fails and the mail is queued with one attempt
            // and a retry about two minutes out.
            Configure("[SMTP]", "Port=1");
            Process(Scan(true, "chassis fans/Fan1=Warning"));
            PendingMail queued = Assert.Single(State().Queue);
            Assert.Equal(1, queued.Attempts);
            Assert.InRange((queued.NextAttemptUtc - DateTime.UtcNow).TotalMinutes, 1.9, 2.0);
            Configure();
            // The retry is not yet due, so even a working server receives nothing.
            Process(Scan(true, "chassis fans/Fan1=Warning"));
            Assert.Empty(Mail());
            // Once its time has come, the next run delivers it.
            File.WriteAllText(StatePath, File.ReadAllText(StatePath).Replace(queued.NextAttemptUtc.ToString("yyyy-MM-dd"), "2000-01-01"));
            Process(Scan(true, "chassis fans/Fan1=Warning"));
            Assert.Contains("NEW HARDWARE FAULT", Assert.Single(Mail()));

            Configure("[SMTP]", "Port=1");
            // Fan1 was already alerted, so only the new-fault mail for Inlet is queued.
            Process(Scan(true, "chassis fans/Fan1=Warning", "chassis temps/Inlet=Critical"));
            Assert.Single(State().Queue);
            // Inlet has cleared, so its queued mail is dropped before any delivery.
            Process(Scan(true, "chassis fans/Fan1=Warning"));
            Assert.Empty(State().Queue);
            // Fan1's first alert went out, so dropping its unsent escalation still lets the recovery through.
            Process(Scan(true, "chassis fans/Fan1=Critical"));
            Configure();
            // With the server reachable again, the empty scan clears Fan1, and the single mail
            // received is its recovery.
            Process(Scan(true));
            Assert.Contains("RECOVERED", Assert.Single(Mail()));
        }

        [Fact]
        public void CorruptStateStopsTheRunAndResetStateRemovesIt()
        {
            // A truncated XML document plus a leftover .tmp file, which the constructor must
            // refuse with InvalidDataException.
            File.WriteAllText(StatePath, "<StateData><Active>");
            File.WriteAllText(StatePath + ".tmp", "");
            Assert.Throws<InvalidDataException>(() => new AlertManager(new Settings()));
            // The log is removed first so that the assertion sees only this run's error line. Main
            // returns 1 when the state cannot be read.
            File.Delete(Path.Combine(Settings.DirectoryPath, "monitor.log"));
            Assert.Equal(1, Program.Main(new string[0]));
            Assert.Contains("ERROR Monitor run stopped: Unable to read alert state", File.ReadAllText(Path.Combine(Settings.DirectoryPath, "monitor.log")));
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // --reset-state deletes both the state file and its .tmp, reports the count and
            // returns 0.
            Assert.Equal(0, Program.Main(new[] { "--reset-state" }));
            Assert.Contains("Removed 2 state file(s).", output.ToString());
            Assert.False(File.Exists(StatePath) || File.Exists(StatePath + ".tmp"));
        }

        [Fact]
        public void MailSenderChecksSecurityAndRecipientsAndFillsTheSubject()
        {
            // SSL is rejected as unsupported, and a To list that yields no address is rejected
            // before any mail is sent.
            Assert.Throws<NotSupportedException>(() => MailSender.Send(Configure("[SMTP]", "Security=SSL"), "s", "b"));
            Assert.Throws<InvalidOperationException>(() => MailSender.Send(Configure("[SMTP]", "To=;"), "s", "b"));
            // Commas and semicolons both separate recipients, giving three. The template fills
            // {Server} from ServerLabel, {Subject} from the subject argument and {Prefix} with
            // "[Hardware Alert]".
            MailSender.Send(Configure("[SMTP]", "To=a@example.com, b@example.com;c@example.com", "[Monitoring]", "ServerLabel=rack7",
                                      "[Email]", "SubjectTemplate={Server}: {Subject} {Prefix}"), "fan", "body");
            SmtpMessage mail = Assert.Single(smtp.ReceivedEmail);
            Assert.Equal(3, mail.ToAddresses.Length);
            Assert.Equal("rack7: fan [Hardware Alert]", mail.Subject);
        }

        [Fact]
        public void SettingsFallBackToTheDefaultOnValuesOutOfRange()
        {
            // Lowercase [smtp] and port still override the port written by Configure, but 65536
            // exceeds 65535, so the default 587 comes back. "ten" is not a number, giving 30.
            Settings settings = Configure("[smtp]", "port=65536", "TimeoutSeconds=ten", "[Monitoring]", "AlertOnWarning=No",
                                          "AlertOnCritical=maybe", "SendRecoveryEmail=0", "SuppressDuplicateAlerts=YES");
            Assert.Equal(587, settings.Number("SMTP", "Port", 587, 1, 65535));
            Assert.Equal(30, settings.Number("SMTP", "TimeoutSeconds", 30, 3, 300));
            // Yes/no values ignore case and accept 0: No and 0 read false, YES reads true, and
            // "maybe" falls back to its default, which is true for AlertOnCritical.
            Assert.Equal(new[] { false, true, false, true }, new[] { "AlertOnWarning", "AlertOnCritical", "SendRecoveryEmail", "SuppressDuplicateAlerts" }
                .Select(key => settings.Yes("Monitoring", key, key != "SuppressDuplicateAlerts")));
        }
    }
}
