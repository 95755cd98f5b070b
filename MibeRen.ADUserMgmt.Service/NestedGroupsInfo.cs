/*
 * Holds a list of groups by name and identifier; the list starts empty, not null.
 */
using System.Collections.Generic;

namespace MibeRen.ADUserMgmt.Service
{
    public class NestedGroupsInfo
    {
        public List<NestGroup> NestedGroups { get; set; } = new List<NestGroup>();
    }

    public class NestGroup
    {
        public string GroupName { get; set; }
        public string GroupIdentifier { get; set; }
    }
}
