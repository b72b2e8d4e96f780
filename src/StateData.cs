/*
 * Holds what carries over between runs: the alarms currently raised, each under the key of its
 * check, and alert mail still waiting to be delivered.
 */
using System;
using System.Collections.Generic;

namespace PowerEdgeMonitor
{
    // Public types with settable members, because XmlSerializer reads and writes state.xml.
    public class StateData
    {
        public List<ActiveAlarm> Active { get; set; } = new List<ActiveAlarm>();
        public List<PendingMail> Queue { get; set; } = new List<PendingMail>();
    }

    public class ActiveAlarm
    {
        public string Key { get; set; }
        public string Severity { get; set; }
        public string Detail { get; set; }
        public DateTime LastSentUtc { get; set; }
    }

    public class PendingMail
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime NextAttemptUtc { get; set; }
        /// <summary>
        /// Counts delivery attempts made so far. After the first failed attempt it is 1, and
        /// NextAttemptUtc lies about two minutes ahead.
        /// </summary>
        public int Attempts { get; set; }
    }
}
