// Stand-in for the KVM protocol library (the maker's library is not available here):
// results, multicast groups, connections and the multi-head and split-head group registries.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Database;
using Database.Model;
using KVM.Protocol.Classes.Extender;
using KVM.Protocol.EnumCollection;
using Newtonsoft.Json;

namespace KVM.Protocol.Classes
{
    public class ServiceResult
    {
        public ServiceResult(ServiceResultType type, string message = null)
        {
            Type = type;
            Message = message;
        }

        public ServiceResultType Type { get; }
        public string Message { get; }
    }

    /// <summary>A connection of a remote extender to a local one</summary>
    public class ExtenderConnection
    {
        public ExtenderConnection(BaseKvmExtender local, BaseKvmExtender remote, string[] channels, bool viewOnly)
        {
            Local = local;
            Remote = remote;
            Channels = channels ?? new string[0];
            ViewOnly = viewOnly;
        }

        public BaseKvmExtender Local { get; }
        public BaseKvmExtender Remote { get; }
        public string[] Channels { get; }
        public bool ViewOnly { get; }
    }

    /// <summary>The multicast address a local extender sends its video to</summary>
    public class MulticastGroup
    {
        private const int CloseToEndLimit = 10;
        private readonly BaseKvmExtender mainLocalExtender;

        public MulticastGroup(uint id, uint address, BaseKvmExtender mainLocalExtender)
        {
            ID = id;
            McAddress = new IPAddress(BitConverter.GetBytes(address).Reverse().ToArray());
            this.mainLocalExtender = mainLocalExtender;
        }

        public uint ID { get; }
        public IPAddress McAddress { get; }
        public bool CloseToEndaddress => GetNumberOfFreeMCGAddresses(McAddress) < CloseToEndLimit;

        /// <summary>The remote extenders that receive the group</summary>
        [JsonIgnore]
        public IEnumerable<BaseKvmExtender> PassiveExtenders =>
            KvmProtocol.ExtenderManager.GetConnections().Where(x => x.Local == mainLocalExtender).Select(x => x.Remote).ToList();

        public BaseKvmExtender GetMainLocalExtender()
        {
            return mainLocalExtender;
        }

        public static long GetNumberOfFreeMCGAddresses(IPAddress address)
        {
            return Math.Max(0L, (long)GlobalSettings.Current.MultiCastGroupEndAddress.ToUInt32() - address.ToUInt32());
        }
    }

    public class MultiheadGroup
    {
        public enum MultiheadGroupType { ControlHub, VideoHub }

        private static readonly List<MultiheadGroup> groups = new List<MultiheadGroup>();
        private int alignment;
        private MultiheadGroupType type;

        public Guid ID { get; set; }
        public string Name { get; set; }
        public int Alignment { get => alignment; set { alignment = value; SaveIfRegistered(); } }
        public MultiheadGroupType Type { get => type; set { type = value; SaveIfRegistered(); } }

        [JsonIgnore]
        public List<BaseKvmExtender> Extenders { get; } = new List<BaseKvmExtender>();

        public void DisconnectAllConnections()
        {
            Extenders.ToList().ForEach(KvmProtocol.ExtenderManager.DisconnectAll);
        }

        public static void Add(MultiheadGroup group)
        {
            lock (groups)
            {
                groups.Add(group);
            }
            AddOrUpdateDatabase(group);
        }

        public static MultiheadGroup GetMultiHeadGroupByID(Guid id)
        {
            return GetAllMultiHeadGroups().FirstOrDefault(x => x.ID == id);
        }

        public static MultiheadGroup GetMultiHeadGroupByExtenderAddress(ulong extenderId)
        {
            return GetAllMultiHeadGroups().FirstOrDefault(x => x.Extenders.Any(e => e.ExtenderID.Value == extenderId));
        }

        public static List<MultiheadGroup> GetAllMultiHeadGroups()
        {
            lock (groups)
            {
                return groups.ToList();
            }
        }

        public static void Delete(MultiheadGroup group)
        {
            lock (groups)
            {
                groups.Remove(group);
            }
            group.Extenders.Where(x => x.MultiheadGroup == group).ToList().ForEach(x => x.MultiheadGroup = null);
            GroupIndexes.Delete(group.ID, null);
        }

        public static void DeleteExtenderIndicesFromDatabase(BaseKvmExtender extender, MultiheadGroup group)
        {
            GroupIndexes.Delete(group.ID, extender.ExtenderID.Value);
        }

        /// <summary>Marks the members and writes their indexes</summary>
        public static void AddOrUpdateDatabase(MultiheadGroup group)
        {
            group.Extenders.ForEach(x => x.MultiheadGroup = group);
            GroupIndexes.Save(group.ID, group.Name, group.Type.ToString(), group.Alignment, false, group.Extenders);
        }

        /// <summary>A change of a registered group is kept</summary>
        private void SaveIfRegistered()
        {
            if (GetAllMultiHeadGroups().Contains(this))
            {
                AddOrUpdateDatabase(this);
            }
        }

        internal static void LoadFromDatabase()
        {
            lock (groups)
            {
                groups.Clear();
                foreach (var rows in GroupIndexes.Load(false))
                {
                    var first = rows.First();
                    var group = new MultiheadGroup { ID = first.GroupGuid, Name = first.GroupName, Alignment = first.Alignment };
                    group.Type = Enum.Parse<MultiheadGroupType>(first.GroupType);
                    group.Extenders.AddRange(GroupIndexes.Members(rows));
                    group.Extenders.ForEach(x => x.MultiheadGroup = group);
                    groups.Add(group);
                }
            }
        }
    }

    public class SplitHeadGroup
    {
        private int alignment;

        public SplitHeadGroup(Guid id, string name, int alignment)
        {
            ID = id;
            Name = name;
            Alignment = alignment;
        }

        public Guid ID { get; }
        public string Name { get; set; }
        public int Alignment { get => alignment; set { alignment = value; SaveIfRegistered(); } }

        [JsonIgnore]
        public List<BaseKvmExtender> Extenders { get; } = new List<BaseKvmExtender>();

        public void DisconnectAllConnections()
        {
            Extenders.ToList().ForEach(KvmProtocol.ExtenderManager.DisconnectAll);
        }

        /// <summary>A change of a registered group is kept</summary>
        private void SaveIfRegistered()
        {
            if (SplitHeadManager.GetAllSplitHeadGroups().Contains(this))
            {
                SplitHeadManager.AddOrUpdateDatabase(this);
            }
        }
    }

    public static class SplitHeadManager
    {
        private static readonly List<SplitHeadGroup> groups = new List<SplitHeadGroup>();

        public static void Add(SplitHeadGroup group)
        {
            lock (groups)
            {
                groups.Add(group);
            }
            AddOrUpdateDatabase(group);
        }

        public static SplitHeadGroup GetSplitHeadGroupByID(Guid id)
        {
            return GetAllSplitHeadGroups().FirstOrDefault(x => x.ID == id);
        }

        public static List<SplitHeadGroup> GetAllSplitHeadGroups()
        {
            lock (groups)
            {
                return groups.ToList();
            }
        }

        public static void Delete(SplitHeadGroup group)
        {
            lock (groups)
            {
                groups.Remove(group);
            }
            group.Extenders.Where(x => x.SplitheadGroup == group).ToList().ForEach(x => x.SplitheadGroup = null);
            GroupIndexes.Delete(group.ID, null);
        }

        public static void DeleteExtenderIndicesFromDatabase(BaseKvmExtender extender, SplitHeadGroup group)
        {
            GroupIndexes.Delete(group.ID, extender.ExtenderID.Value);
        }

        public static void AddOrUpdateDatabase(SplitHeadGroup group)
        {
            group.Extenders.ForEach(x => x.SplitheadGroup = group);
            GroupIndexes.Save(group.ID, group.Name, null, group.Alignment, true, group.Extenders);
        }

        internal static void LoadFromDatabase()
        {
            lock (groups)
            {
                groups.Clear();
                foreach (var rows in GroupIndexes.Load(true))
                {
                    var first = rows.First();
                    var group = new SplitHeadGroup(first.GroupGuid, first.GroupName, first.Alignment);
                    group.Extenders.AddRange(GroupIndexes.Members(rows));
                    group.Extenders.ForEach(x => x.SplitheadGroup = group);
                    groups.Add(group);
                }
            }
        }
    }

    /// <summary>The ExtenderIndexes rows of the multi-head and split-head groups</summary>
    internal static class GroupIndexes
    {
        internal static void Save(Guid id, string name, string type, int alignment, bool splitHead, List<BaseKvmExtender> members)
        {
            using (var db = new SwitchingManagerContext())
            {
                db.ExtenderIndexes.RemoveRange(db.ExtenderIndexes.Where(x => x.GroupGuid == id));
                for (int i = 0; i < members.Count; i++)
                {
                    db.ExtenderIndexes.Add(new ExtenderIndex
                    {
                        ExtenderId = members[i].ExtenderID.Value,
                        Index = i,
                        GroupGuid = id,
                        GroupName = name,
                        GroupType = type,
                        Alignment = alignment,
                        SplitHead = splitHead
                    });
                }
                db.SaveChanges();
            }
        }

        internal static void Delete(Guid id, ulong? extenderId)
        {
            using (var db = new SwitchingManagerContext())
            {
                db.ExtenderIndexes.RemoveRange(db.ExtenderIndexes.Where(x => x.GroupGuid == id && (extenderId == null || x.ExtenderId == extenderId)));
                db.SaveChanges();
            }
        }

        internal static List<List<ExtenderIndex>> Load(bool splitHead)
        {
            using (var db = new SwitchingManagerContext())
            {
                return db.ExtenderIndexes.Where(x => x.SplitHead == splitHead).ToList()
                    .GroupBy(x => x.GroupGuid).Select(x => x.OrderBy(r => r.Index).ToList()).ToList();
            }
        }

        internal static IEnumerable<BaseKvmExtender> Members(List<ExtenderIndex> rows)
        {
            return rows.Select(x => KvmProtocol.ExtenderManager.GetAssociatedExtender((ExtenderId)x.ExtenderId)).Where(x => x != null);
        }
    }
}
