/*
 * Contract for reading extender names and renaming multi-head or split-head groups by their Guid.
 */
using System;

namespace API.Interfaces
{
    public interface IExtenderDataService
    {
        string GetNameById(ulong id);
        void UpdateMultiHeadGroupName(Guid id, string name);
        void UpdateSplitHeadGroupName(Guid id, string name);
    }
}
