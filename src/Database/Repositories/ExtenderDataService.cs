/*
 * Reads and changes extender data through a new SwitchingManagerContext per call. The multi-head
 * and split-head renames share one routine that rewrites GroupName on every ExtenderIndex row with
 * the group's Guid and saves once.
 */
using System;
using System.Linq;
using API.Interfaces;

namespace Database.Repositories
{
    /// <summary>
    /// Extender data kept in the database
    /// </summary>
    public class ExtenderDataService : IExtenderDataService
    {
        public string GetNameById(ulong id)
        {
            using (var db = new SwitchingManagerContext())
            {
                // Returns null when no extender has the id.
                return db.Extenders.FirstOrDefault(x => x.Id == id)?.Name;
            }
        }

        public void UpdateMultiHeadGroupName(Guid id, string name)
        {
            UpdateGroupName(id, name);
        }

        public void UpdateSplitHeadGroupName(Guid id, string name)
        {
            UpdateGroupName(id, name);
        }

        private static void UpdateGroupName(Guid id, string name)
        {
            using (var db = new SwitchingManagerContext())
            {
                // An unknown Guid matches no rows, so nothing changes and SaveChanges has nothing
                // to save.
                foreach (var index in db.ExtenderIndexes.Where(x => x.GroupGuid == id))
                {
                    index.GroupName = name;
                }
                db.SaveChanges();
            }
        }
    }
}
