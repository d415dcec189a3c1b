// Stand-in for the KVM protocol library (the maker's library is not available here):
// the permission system (groups, users and the extenders a group allows), loaded from the database,
// and the licensing. No licence key is made here: every key and licence file is refused.
using System.Collections.Generic;
using System.Linq;
using Database;
using KVM.Protocol.Classes;
using KVM.Protocol.Classes.Extender;
using KVM.Protocol.EnumCollection;
using log4net;
using Microsoft.EntityFrameworkCore;

namespace KVM.Protocol.PermissionSystem
{
    /// <summary>A group or user; each registers itself when created</summary>
    public abstract class Authority
    {
        private static readonly List<Authority> authorities = new List<Authority>();

        protected Authority(int id)
        {
            Id = id;
            lock (authorities)
            {
                authorities.Add(this);
            }
        }

        public int Id { get; }

        public static IEnumerable<Group> GetGroups()
        {
            lock (authorities)
            {
                return authorities.OfType<Group>().ToList();
            }
        }

        public static IEnumerable<User> GetUsers()
        {
            lock (authorities)
            {
                return authorities.OfType<User>().ToList();
            }
        }

        public static void RemoveAuthority(Authority authority)
        {
            lock (authorities)
            {
                authorities.Remove(authority);
            }
            if (authority is Group group)
            {
                GetUsers().ToList().ForEach(x => x.Groups.Remove(group));
            }
        }

        internal static void LoadFromDatabase()
        {
            lock (authorities)
            {
                authorities.Clear();
            }
            using (var db = new SwitchingManagerContext())
            {
                foreach (var dbGroup in db.Groups.Include(x => x.Extenders).ToList())
                {
                    new Group((int)dbGroup.Id, dbGroup.Name, dbGroup.ViewOnly).AllowedExtenderIds.UnionWith(dbGroup.Extenders.Select(x => x.Id));
                }
                foreach (var dbUser in db.Users.ToList())
                {
                    new User((int)dbUser.Id, dbUser.Username, dbUser.Password)
                    {
                        RoleString = dbUser.Role,
                        IsAdmin = dbUser.Role == RoleType.UniversalAdmin.ToString()
                    };
                }
            }
        }
    }

    public class Group : Authority
    {
        public Group(int id, string name, bool viewOnly) : base(id)
        {
            Name = name;
            ViewOnly = viewOnly;
        }

        public string Name { get; set; }
        public bool ViewOnly { get; set; }
        internal HashSet<ulong> AllowedExtenderIds { get; } = new HashSet<ulong>();

        public IEnumerable<BaseKvmExtender> AllowedExtenders =>
            KvmProtocol.ExtenderManager.AssociatedExtenders.Where(x => AllowedExtenderIds.Contains(x.ExtenderID.Value)).ToList();

        public void AddAllowedExtender(BaseKvmExtender extender) => AllowedExtenderIds.Add(extender.ExtenderID.Value);

        public void RemoveAllowedExtender(BaseKvmExtender extender) => AllowedExtenderIds.Remove(extender.ExtenderID.Value);
    }

    public class User : Authority
    {
        /// <summary>Registers the user, in the groups the database gives it</summary>
        public User(int id, string username, string password) : base(id)
        {
            Username = username;
            Password = password;
            using (var db = new SwitchingManagerContext())
            {
                var groupIds = db.Users.Where(x => x.Id == (ulong)id).SelectMany(x => x.Groups.Select(g => g.Id)).ToList();
                Groups.UnionWith(GetGroups().Where(x => groupIds.Contains((ulong)x.Id)));
            }
        }

        public string Username { get; }
        public string Password { get; private set; }
        public string RoleString { get; set; }
        public bool IsAdmin { get; set; }
        public HashSet<Group> Groups { get; } = new HashSet<Group>();

        public static User GetById(int id)
        {
            return GetUsers().FirstOrDefault(x => x.Id == id);
        }

        /// <summary>Reads the user's password and role again from the database</summary>
        public static void UpdateUserCredentials(long id)
        {
            var user = GetById((int)id);
            using (var db = new SwitchingManagerContext())
            {
                var dbUser = db.Users.FirstOrDefault(x => x.Id == (ulong)id);
                if (user == null || dbUser == null)
                {
                    return;
                }
                user.Password = dbUser.Password;
                user.RoleString = dbUser.Role;
                user.IsAdmin = dbUser.Role == RoleType.UniversalAdmin.ToString();
            }
        }
    }

    /// <summary>What the licence unlocks. Unlicensed here, and it stays so: one admin.</summary>
    public static class Licensing
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(Licensing));

        public static int AllowedAdmins => 1;

        public static bool Licensed => false;

        public static ServiceResult UnlockKey(string key)
        {
            Logger.Warn("Licence key refused");
            return new ServiceResult(ServiceResultType.BadRequest, "Licence key refused: it cannot be checked without the licence server");
        }

        public static ServiceResult UploadLicenseFile(string fileName, byte[] content)
        {
            Logger.Warn($"Licence file {fileName} refused");
            return new ServiceResult(ServiceResultType.BadRequest, $"Licence file {fileName} refused: it is not valid for this system");
        }
    }
}
