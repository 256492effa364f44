/*
 * Holds an event name and its parameter dictionary while MSGA4Analytics queues events tracked
 * before Init; both are read-only after construction.
 */
using System;
using System.Collections.Generic;

namespace InstallerCommon.Ui.Analytics
{
    internal class PendingEvent
    {
        public PendingEvent(Enum name, Dictionary<Enum, object> parameters)
        {
            Name = name;
            Parameters = parameters;
        }

        public Enum Name { get; }

        public Dictionary<Enum, object> Parameters { get; }
    }
}
