/*
 * Entity of an MGS configuration: a database id, a Guid and a name, with its list of virtual
 * monitors.
 */
using System;
using System.Collections.Generic;

namespace Database.Model
{
    public class MouseGlideSwitchConfiguration
    {
        public ulong Id { get; set; }
        public Guid Guid { get; set; }
        public string Name { get; set; }
        public ICollection<VirtualMonitor> VirtualMonitors { get; set; } = new List<VirtualMonitor>();
    }
}
