/*
 * Turns each hardware scan into deduplicated alert, escalation and recovery emails, keeping the
 * active alarms and an outgoing mail queue in an XML state file that survives restarts. Process is
 * the entry point: it logs the scan, prunes stale queued mails, updates the active alarms, saves,
 * then calls Flush to send whatever is due. Flush sends queued mails, reschedules failures with
 * exponential backoff, and saves after each mail. A queued mail is linked back to its fault only
 * through the "Check: " line that Format puts in every body and PendingFaultKey reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace PowerEdgeMonitor
{
    internal sealed class AlertManager
    {
        static readonly string StateFile = Path.Combine(Settings.DirectoryPath, "state.xml");
        readonly Settings config;
        /// <summary>
        /// Loaded by the constructor, changed by Process and Flush, and written to disk only
        /// through Save.
        /// </summary>
        StateData state;

        /// <summary>
        /// Deletes the state file and any leftover temporary file, returning how many were removed
        /// (0, 1 or 2).
        /// </summary>
        public static int ResetSavedState()
        {
            string temporary = StateFile + ".tmp";
            int removed = 0;
            if (File.Exists(StateFile))
            {
                File.Delete(StateFile);
                removed++;
            }
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
                removed++;
            }
            return removed;
        }

        public AlertManager(Settings settings)
        {
            config = settings;
            // Loading here means an unreadable state file makes construction throw.
            state = Load();
        }

        static StateData Load()
        {
            // With no state file, the manager starts with no alarms and an empty queue.
            if (!File.Exists(StateFile)) return new StateData();
            try
            {
                using (FileStream file = File.OpenRead(StateFile))
                    return (StateData)new XmlSerializer(typeof(StateData)).Deserialize(file);
            }
            catch (Exception ex)
            {
                // Failing here instead of starting empty keeps an unreadable file from being
                // replaced by empty state, which would treat every current fault as new again.
                throw new InvalidDataException(
                    "Unable to read alert state; do not discard deduplication state: " + ex.Message, ex);
            }
        }

        void Save()
        {
            Directory.CreateDirectory(Settings.DirectoryPath);
            string temporary = StateFile + ".tmp";
            // Writing to a temporary file first leaves the existing state file untouched if
            // serialization fails partway.
            using (FileStream file = File.Create(temporary))
                new XmlSerializer(typeof(StateData)).Serialize(file, state);
            // File.Replace requires the destination to exist, so the first save uses Move instead.
            if (File.Exists(StateFile)) File.Replace(temporary, StateFile, null);
            else File.Move(temporary, StateFile);
        }

        void Enqueue(string subject, string body)
        {
            // NextAttemptUtc is set to now so the next Flush sends the mail at once.
            state.Queue.Add(new PendingMail
            {
                Subject = subject,
                Body = body,
                CreatedUtc = DateTime.UtcNow,
                NextAttemptUtc = DateTime.UtcNow
            });
        }

        public void Process(ScanResult scan)
        {
            DateTime now = DateTime.UtcNow;
            foreach (string info in scan.Information) Log.Write("Monitor info: " + info);
            foreach (string item in scan.Diagnostics) Log.Write("Monitor diagnostic: " + item, true);

            // The list is copied so the synthetic collection fault can be added without changing
            // the scan.
            var faults = scan.Faults.ToList();
            if (!scan.Complete)
                faults.Add(new Fault
                {
                    Key = "monitor/collection-failure",
                    Severity = "Critical",
                    Detail = "Hardware collection incomplete: " + string.Join(" | ", scan.Diagnostics.Take(5))
                });

            // Holds keys whose first alert was dropped before it was sent; the clearing step reads
            // it to skip their recovery mail.
            HashSet<string> clearedQueuedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (scan.Complete)
            {
                HashSet<string> stillPresentKeys = new HashSet<string>(faults.Select(fault => fault.Key),
                                                                      StringComparer.OrdinalIgnoreCase);
                // The queue is copied because mails are removed inside the loop.
                foreach (PendingMail mail in state.Queue.ToList())
                {
                    string key = PendingFaultKey(mail);
                    // Mails with no recognised heading or no Check line give a null key and stay
                    // queued.
                    if (key == null || stillPresentKeys.Contains(key)) continue;
                    // Only a dropped first alert means the recipient never heard of this fault.
                    if (mail.Body.IndexOf("NEW HARDWARE FAULT", StringComparison.OrdinalIgnoreCase) >= 0)
                        clearedQueuedKeys.Add(key);
                    state.Queue.Remove(mail);
                    Log.Write("Discarded obsolete queued fault email: " + key);
                }
            }
            // Repeat alerts/reminders are no longer scheduled. Any legacy
            // reminder still in the queue is discarded instead of being sent.
            foreach (PendingMail mail in state.Queue.Where(IsReminder).ToList())
            {
                state.Queue.Remove(mail);
                Log.Write("Discarded queued legacy reminder email.");
            }

            foreach (Fault fault in faults)
            {
                // Only "Critical" and "Warning" can be filtered; any other severity always goes
                // on.
                if (fault.Severity == "Critical" && !config.Yes("Monitoring", "AlertOnCritical", true)) continue;
                if (fault.Severity == "Warning" && !config.Yes("Monitoring", "AlertOnWarning", true)) continue;
                ActiveAlarm active = state.Active.FirstOrDefault(a => a.Key.Equals(fault.Key, StringComparison.OrdinalIgnoreCase));
                if (active == null)
                {
                    active = new ActiveAlarm { Key = fault.Key, Severity = fault.Severity, Detail = fault.Detail, LastSentUtc = now };
                    state.Active.Add(active);
                    Enqueue(AlertSubject(fault), Format("NEW HARDWARE FAULT", fault));
                }
                else if (!config.Yes("Monitoring", "SuppressDuplicateAlerts", true))
                {
                    // With suppression off, every scan that still reports the fault queues another
                    // mail.
                    Enqueue(AlertSubject(fault), Format("HARDWARE FAULT DETECTED", fault));
                    active.LastSentUtc = now;
                    active.Severity = fault.Severity;
                    active.Detail = fault.Detail;
                }
                else
                {
                    // For example, Warning to Critical queues an escalation, Critical to Warning
                    // only updates the alarm, and Critical staying Critical does nothing.
                    bool escalation = active.Severity != fault.Severity && fault.Severity == "Critical";
                    active.Detail = fault.Detail;
                    active.Severity = fault.Severity;
                    // Only an escalation to Critical sends another mail.
                    if (escalation)
                    {
                        Enqueue(AlertSubject(fault), Format("HARDWARE FAULT ESCALATED", fault));
                        active.LastSentUtc = now;
                    }
                }
            }

            if (scan.Complete)
            {
                // Selects alarms with no matching fault in this complete scan.
                foreach (ActiveAlarm cleared in state.Active.Where(a => !faults.Any(f => f.Key.Equals(a.Key, StringComparison.OrdinalIgnoreCase))).ToList())
                {
                    string backend = config.Get("Monitoring", "Backend", "OMSA");
                    // An alarm is cleared only by a scan from the backend
                    // that raised it.
                    if (backend.Equals("Redfish", StringComparison.OrdinalIgnoreCase) && !cleared.Key.StartsWith("redfish", StringComparison.OrdinalIgnoreCase)) continue;
                    // For example, with backend "OMSA" an alarm whose key starts with "redfish"
                    // stays active.
                    if (backend.Equals("OMSA", StringComparison.OrdinalIgnoreCase) && cleared.Key.StartsWith("redfish", StringComparison.OrdinalIgnoreCase)) continue;
                    // If the first alert for this fault was still unsent and has just been dropped,
                    // no recovery mail follows, so the recipient never gets a recovery without its
                    // alert.
                    if (!clearedQueuedKeys.Contains(cleared.Key) && config.Yes("Monitoring", "SendRecoveryEmail", true))
                        Enqueue(config.ServerLabel + " - hardware recovered",
                                Format("RECOVERED", new Fault { Key = cleared.Key, Detail = cleared.Detail, Severity = cleared.Severity }));
                    // The alarm is removed even when no recovery mail is queued.
                    state.Active.Remove(cleared);
                }
            }
            else if (scan.Diagnostics.Count == 0)
            {
                Log.Write("Scan marked incomplete without details", true);
            }

            if (scan.Complete)
            {
                // A successful collection clears the synthetic collector alarm.
                ActiveAlarm collectionAlarm = state.Active.FirstOrDefault(a => a.Key == "monitor/collection-failure");
                // With backend "Redfish" the loop above skips this key, so it is removed here,
                // without any recovery mail. This comparison is case-sensitive.
                if (collectionAlarm != null) state.Active.Remove(collectionAlarm);
            }
            // Saving before Flush stores the alarm and queue changes before any network attempt.
            Save();
            Flush();
        }

        public void Flush()
        {
            foreach (PendingMail mail in state.Queue.ToList())
            {
                // Mails still in backoff are skipped until a later Flush.
                if (mail.NextAttemptUtc > DateTime.UtcNow) continue;
                try
                {
                    // Any exception keeps the mail queued; only a successful send removes it.
                    MailSender.Send(config, mail.Subject, mail.Body);
                    Log.Write("SMTP delivered: " + mail.Subject);
                    state.Queue.Remove(mail);
                }
                catch (Exception ex)
                {
                    mail.Attempts++;
                    // Attempts 1 to 5 wait 2, 4, 8, 16 and 32 minutes; from attempt 6 on the wait
                    // is capped at 60.
                    int delay = (int)Math.Min(60, Math.Pow(2, Math.Min(mail.Attempts, 6)));
                    mail.NextAttemptUtc = DateTime.UtcNow.AddMinutes(delay);
                    Log.Write("SMTP failed, retry queued: " + ex.Message, true);
                }
                // Saving after each mail records a delivered mail's removal before the next send.
                Save();
            }
        }

        /// <summary>
        /// Legacy reminders are recognised only by the heading text in their body.
        /// </summary>
        static bool IsReminder(PendingMail mail)
        {
            return mail != null && !string.IsNullOrEmpty(mail.Body) &&
                   mail.Body.IndexOf("HARDWARE FAULT PERSISTS", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static string PendingFaultKey(PendingMail mail)
        {
            if (string.IsNullOrEmpty(mail.Body)) return null;
            if (mail.Body.IndexOf("NEW HARDWARE FAULT", StringComparison.OrdinalIgnoreCase) < 0 &&
                mail.Body.IndexOf("HARDWARE FAULT PERSISTS", StringComparison.OrdinalIgnoreCase) < 0 &&
                mail.Body.IndexOf("HARDWARE FAULT ESCALATED", StringComparison.OrdinalIgnoreCase) < 0)
                return null;
            // Carriage returns are stripped so both CRLF and LF bodies split into lines; the first
            // "Check: " line gives the key.
            foreach (string line in mail.Body.Replace("\r", "").Split('\n'))
                if (line.StartsWith("Check: ", StringComparison.OrdinalIgnoreCase))
                    return line.Substring("Check: ".Length).Trim();
            return null;
        }

        string AlertSubject(Fault f)
        {
            string detail = f.Detail.Replace("\r", " ").Replace("\n", " ");
            // A 120-character detail becomes its first 90 characters plus "...", 93 in all.
            if (detail.Length > 90) detail = detail.Substring(0, 90) + "...";
            return config.ServerLabel + " - " + f.Severity + " - " + detail;
        }

        string Format(string action, Fault f)
        {
            string body = config.Get("Email", "BodyTemplate", "");
            if (string.IsNullOrWhiteSpace(body))
                body = "Dell PowerEdge Hardware Monitor\n\n{Action}\nCustomer / Server: {Server}\nTime (UTC): {TimeUtc}\nSeverity: {Severity}\nCheck: {Check}\nDetails: {Details}\n\nInspect hardware using Dell OpenManage/iDRAC.";
            // Literal "\n" sequences in a configured template become CRLF line breaks.
            string message = Template(body.Replace("\\n", "\r\n"), action, f, config);
            // A Check line is added when the template omits {Check}, so PendingFaultKey can still
            // find the fault key.
            if (message.IndexOf("Check: " + f.Key, StringComparison.OrdinalIgnoreCase) < 0)
                message = message + "\r\nCheck: " + f.Key;
            return message;
        }

        internal static string Template(string template, string action, Fault f, Settings settings = null)
        {
            // Without settings, a new Settings object supplies the server label.
            Settings values = settings ?? new Settings();
            return template
                .Replace("{Server}", values.ServerLabel)
                .Replace("{MachineName}", Environment.MachineName)
                .Replace("{Action}", action)
                .Replace("{Severity}", f.Severity)
                .Replace("{Check}", f.Key)
                .Replace("{Details}", f.Detail)
                .Replace("{TimeUtc}", DateTime.UtcNow.ToString("u"));
        }
    }
}
