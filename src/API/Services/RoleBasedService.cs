/*
 * Keeps groups, users and their extender assignments in the database and applies the same changes
 * to the in-memory KVM permission system. The methods that change data open their own
 * SwitchingManagerContext and save the database change. They then look up the permission-system
 * object with the same id and update it. Extender ids are first expanded to whole multihead
 * groups, so the members of a multihead setup are assigned or removed together. Mapper and
 * RequestSenderUserID are set from outside and must be in place before the mapping calls or the
 * GroupAdmin logic in CreateUser and GetUsers run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Database;
using Database.Model;
using KVM.Protocol.Classes.Extender;
using Microsoft.EntityFrameworkCore;
using KVM.Protocol;
using API.Interfaces.RoleBased;
using KVM.Protocol.PermissionSystem;
using User = API.Models.Users.User;
using Group = API.Models.Groups.Group;

namespace API.Services
{
    /// <summary>
    /// Implements both group/user interfaces with one class, so a single instance serves both and
    /// shares the same Mapper and RequestSenderUserID.
    /// </summary>
    public class RoleBasedService : IRoleBasedService, IUserGroupManagable
    {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Used to convert between API models and database entities; it must be assigned before any
        /// method that maps is called.
        /// </summary>
        public IMapper Mapper { get; set; }
        /// <summary>
        /// Database id of the user making the request; CreateUser and GetUsers look this user up to
        /// apply GroupAdmin rules.
        /// </summary>
        public long RequestSenderUserID { get; set; }

        /// <summary>
        /// Returns null without changing anything when a group with exactly this name already
        /// exists.
        /// </summary>
        public Group CreateGroup(string name, bool viewOnly, string username)
        {
            Group group = null;
            using (var context = new SwitchingManagerContext())
            {
                // The name match is an exact database comparison, so names differing only in case
                // may count as different groups.
                if (context.Groups.Where(x => x.Name == name).FirstOrDefault() == null)
                {
                    group = new Group() { Name = name, ViewOnly = viewOnly };
                    Database.Model.Group model = Mapper.Map<Group, Database.Model.Group>(group);
                    context.Groups.Add(model);
                    context.SaveChanges();
                    _logger.Debug($"User: {username}, created group {group.Name}, Viewonly: {group.ViewOnly}");

                    // The id is read only after SaveChanges, because the database assigns it on
                    // insert; the permission-system group below is built with this id.
                    group.Id = (long)model.Id;
                    new KVM.Protocol.PermissionSystem.Group((int)group.Id, name, viewOnly);
                }
            }
            return group;
        }

        public void EditGroup(long id, string newName, string username)
        {
            // A null or empty name leaves both the database and the permission system unchanged.
            if (newName != null && newName != string.Empty)
            {
                using (var context = new SwitchingManagerContext())
                {
                    Database.Model.Group g = context.Groups.FirstOrDefault(x => x.Id == (ulong)id);
                    if (g != null)
                    {
                        g.Name = newName;
                        context.SaveChanges();
                        _logger.Debug($"User: {username}, edited group {g.Name}");
                        // The in-memory group is renamed only when the database row was found and
                        // saved, so the two names stay in step.
                        var group = Authority.GetGroups().FirstOrDefault(x => x.Id == id);
                        if (group != null)
                        {
                            group.Name = newName;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike EditGroup, the permission-system group is updated even when no database row
        /// matches the id.
        /// </summary>
        public void EditGroupAccess(long id, bool newAccess, string username)
        {
            using (var context = new SwitchingManagerContext())
            {
                Database.Model.Group g = context.Groups.FirstOrDefault(x => x.Id == (ulong)id);
                if (g != null)
                {
                    var oldAccess = g.ViewOnly;
                    g.ViewOnly = newAccess;
                    context.SaveChanges();
                    _logger.Debug($"User: {username}, changed Group Access of {g.Name}, from Viewonly {oldAccess} to {g.ViewOnly}");
                }
                var group = Authority.GetGroups().FirstOrDefault(x => x.Id == id);
                if (group != null)
                {
                    group.ViewOnly = newAccess;
                }
            }
        }

        public List<Group> GetGroups()
        {
            List<Group> apiGroups = null;
            using (var context = new SwitchingManagerContext())
            {
                // Users and Extenders are loaded eagerly so the mapper can read them after the
                // context is disposed at the end of the using block.
                apiGroups = Mapper.Map<List<Database.Model.Group>, List<Group>>(context.Groups.Include(x => x.Users).Include(x => x.Extenders).ToList());
            }
            return apiGroups;
        }

        public Group GetGroupByID(long ID)
        {
            Group apiGroup = null;
            using (var context = new SwitchingManagerContext())
            {
                // FirstOrDefault gives null for an unknown id, and that null is what gets passed
                // to the mapper.
                Database.Model.Group model = context.Groups.Include(x => x.Users).Include(x => x.Extenders).FirstOrDefault(x => x.Id == (ulong)ID);
                apiGroup = Mapper.Map<Group>(model);
            }
            return apiGroup;
        }

        /// <summary>
        /// The return value reports only the database removal; the permission-system group is
        /// removed afterwards whether or not a row was found.
        /// </summary>
        public bool RemoveGroup(long ID, string username)
        {
            bool success = false;
            using (var context = new SwitchingManagerContext())
            {
                Database.Model.Group model = context.Groups.FirstOrDefault(x => x.Id == (ulong)ID);
                if (model != null)
                {
                    context.Groups.Remove(model);
                    _logger.Debug($"User: {username}, removed Group: {model.Name}");
                    context.SaveChanges();
                    success = true;
                }
            }
            var group = Authority.GetGroups().FirstOrDefault(x => x.Id == ID);
            Authority.RemoveAuthority(group);
            return success;
        }

        public void AssignExtenderToGroup(List<ulong> extenderIDs, long groupID, string username)
        {
            // The list is replaced by the expanded one before both the database and the
            // permission-system loops, so both work on the same set of ids.
            extenderIDs = GetIdsIncludingMultiheadMembersOfExtenders(extenderIDs);
            using (var context = new SwitchingManagerContext())
            {
                Database.Model.Group g = context.Groups.Include(x => x.Extenders).FirstOrDefault(x => x.Id == (ulong)groupID);
                string assignedExtenders = "";
                if (g != null)
                {
                    foreach (var extenderID in extenderIDs)
                    {
                        // Ids with no Extender row are skipped and left out of the log text.
                        Extender e = context.Extenders.FirstOrDefault(x => x.Id == extenderID);
                        if (e != null)
                        {
                            g.Extenders.Add(e);
                            assignedExtenders += " " + e.Id;
                        }
                    }
                }
                // The log line and SaveChanges run even when the group is missing; the
                // null-conditional keeps the log from throwing in that case.
                _logger.Debug($"User: {username}, assigned the following Extenders: {assignedExtenders}, to Group: {g?.Name}");
                context.SaveChanges();
            }
            var group = Authority.GetGroups().FirstOrDefault(x => x.Id == groupID);
            if (group != null)
            {
                // Only extenders known to the running ExtenderManager are granted; the expanded
                // list already contains only such ids.
                foreach (var extenderID in extenderIDs)
                {
                    BaseKvmExtender e = KvmProtocol.ExtenderManager.GetAssociatedExtender((ExtenderId)extenderID);
                    if (e != null)
                    {
                        group.AddAllowedExtender(e);
                    }
                }
            }
        }

        public void RemoveExtenderFromGroup(List<ulong> extenderIDs, long groupID, string username)
        {
            // Expanding here matches AssignExtenderToGroup, so removing one head of a multihead
            // setup also removes its partners.
            extenderIDs = GetIdsIncludingMultiheadMembersOfExtenders(extenderIDs);
            using (var context = new SwitchingManagerContext())
            {
                Database.Model.Group g = context.Groups.Include(x => x.Extenders).FirstOrDefault(x => x.Id == (ulong)groupID);
                string removedExtenders = "";
                if (g != null)
                {
                    foreach (var extenderID in extenderIDs)
                    {
                        // The lookup searches the group's loaded extenders, not the Extenders
                        // table, so ids that are not assigned are skipped silently.
                        Extender e = g.Extenders.Where(x => x.Id == extenderID).FirstOrDefault();
                        if (e != null)
                        {
                            g.Extenders.Remove(e);
                            removedExtenders += " " + e.Id;
                        }
                    }
                    _logger.Debug($"User: {username}, removed the following Extenders: {removedExtenders}, from Group: {g.Name}");
                    context.SaveChanges();
                }
            }
            // The group lookup is done once. Each extender is checked against null together with
            // the group, so a missing group means nothing is removed in memory.
            var group = Authority.GetGroups().FirstOrDefault(x => x.Id == groupID);
            foreach (var extenderID in extenderIDs)
            {
                BaseKvmExtender e = KvmProtocol.ExtenderManager.GetAssociatedExtender((ExtenderId)extenderID);
                if (e != null && group != null)
                {
                    group.RemoveAllowedExtender(e);
                }
            }
        }

        /// <summary>
        /// An unknown group returns at once, before any database or permission-system change is
        /// made.
        /// </summary>
        public void AssignUsersToGroup(List<long> userIDs, long groupID, string username)
        {
            using (var context = new SwitchingManagerContext())
            {
                Database.Model.Group g = context.Groups.Include(x => x.Users).FirstOrDefault(x => x.Id == (ulong)groupID);
                string assignedUsers = "";
                string groupName = "";
                if (g == null)
                {
                    return;
                }
                foreach (var userID in userIDs)
                {
                    // The database and permission-system steps are independent for each id: a user
                    // found in only one of them is still updated there.
                    Database.Model.User user = context.Users.FirstOrDefault(x => x.Id == (ulong)userID);
                    if (user != null)
                    {
                        g.Users.Add(user);
                        assignedUsers += " " + user.Username;
                    }

                    // The user id is cast to int for the permission-system lookup.
                    var kvmuser = KVM.Protocol.PermissionSystem.User.GetById((int)userID);
                    var group = Authority.GetGroups().FirstOrDefault(x => x.Id == groupID);
                    if (kvmuser != null && group != null)
                    {
                        kvmuser.Groups.Add(group);
                        // groupName is set only when a permission-system user and group were both
                        // found, so otherwise the log shows an empty group name.
                        groupName = group.Name;
                    }
                }
                _logger.Debug($"User: {username}, assigned the following Users: {assignedUsers} to Group: {groupName}");
                context.SaveChanges();
            }
        }

        public void RemoveUsersFromGroup(List<long> userIDs, long groupID, string username)
        {
            string removedUsers = "";
            using (var context = new SwitchingManagerContext())
            {
                Database.Model.Group g = context.Groups.Include(x => x.Users).FirstOrDefault(x => x.Id == (ulong)groupID);
                if (g == null)
                {
                    return;
                }
                // The loop mirrors AssignUsersToGroup: the database link and the permission-system
                // membership are removed separately for each id.
                foreach (var userID in userIDs)
                {
                    Database.Model.User user = context.Users.FirstOrDefault(x => x.Id == (ulong)userID);
                    if (user != null)
                    {
                        g.Users.Remove(user);
                        removedUsers += user.Username + " ";
                    }
                    var kvmuser = KVM.Protocol.PermissionSystem.User.GetById((int)userID);
                    var group = Authority.GetGroups().FirstOrDefault(x => x.Id == groupID);
                    if (kvmuser != null && group != null)
                    {
                        kvmuser.Groups.Remove(group);
                    }
                }
                _logger.Debug($"User: {username}, removed Users from Group: {g.Name}, Users removed: {removedUsers}");
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Returns the ids of all known extenders in the list, each followed by the other members
        /// of its multihead group. Ids unknown to ExtenderManager are dropped. Example: for input
        /// [5], where 5 shares a multihead group with 6 and 7, the result is [5, 6, 7]. Input [5,
        /// 6] gives [5, 6, 7, 6, 5, 7], because duplicates are not removed.
        /// </summary>
        private List<ulong> GetIdsIncludingMultiheadMembersOfExtenders(List<ulong> extenderIDs)
        {
            List<ulong> ret = new List<ulong>();

            foreach (var id in extenderIDs)
            {
                BaseKvmExtender e = KvmProtocol.ExtenderManager.GetAssociatedExtender((ExtenderId)id);
                if (e != null)
                {
                    ret.Add((ulong)e.ExtenderID);

                    if (e.MultiheadGroup != null)
                    {
                        foreach (var me in e.MultiheadGroup.Extenders)
                        {
                            // The extender itself was already added just above, so it is skipped
                            // here to avoid adding it a second time per group.
                            if (me != e)
                            {
                                ret.Add(me.ExtenderID.Value);
                            }
                        }
                    }
                }
            }

            return ret;
        }


        /// <summary>
        /// Returns null when the admin limit is reached or the username is taken; otherwise it
        /// returns the same instance passed in, with its Id set.
        /// </summary>
        public User CreateUser(User user, string username)
        {
            User apiUser = null;
            using (var context = new SwitchingManagerContext())
            {
                //check for allowed count of admins
                if (user.Role == RoleType.UniversalAdmin.ToString())
                {
                    // Counts stored UniversalAdmin users against the licensed limit. For example,
                    // with AllowedAdmins = 2 and two admins already stored, creating a third
                    // returns null.
                    if (context.Users.Where(x => x.Role == RoleType.UniversalAdmin.ToString()).Count() >= Licensing.AllowedAdmins)
                    {
                        return apiUser;
                    }
                }

                // Both sides are lower-cased, so "Admin" and "admin" count as the same username.
                bool exists = context.Users.Any(x => x.Username.ToLower() == user.Username.ToLower());
                if (!exists)
                {
                    Database.Model.User model = Mapper.Map<User, Database.Model.User>(user);
                    // Only the hash is stored in the database entity; the incoming user object
                    // keeps the value it was given.
                    model.Password = UserService.HashPassword(user.Password);

                    //include groups of requesting user with all allowed extenders
                    Database.Model.User parentuser = context.Users.Include(x => x.Groups).FirstOrDefault(x => x.Id == (ulong)RequestSenderUserID);

                    // A user created by a GroupAdmin inherits that admin's group collection, which
                    // ties the new user to the same groups and their extenders.
                    if (parentuser != null && parentuser.Role == RoleType.GroupAdmin.ToString())
                    {
                        model.Groups = parentuser.Groups;
                    }

                    context.Users.Add(model);
                    context.SaveChanges();
                    _logger.Debug($"User: {username}, created User {model.Username}");

                    apiUser = user;
                    // The id is copied from the entity after SaveChanges, so the permission-system
                    // user below is built with the database-assigned id.
                    apiUser.Id = (long)model.Id;

                    //KVM Protocol create
                    var kvmu = new KVM.Protocol.PermissionSystem.User((int)user.Id, user.Username, user.Password)
                    {
                        RoleString = user.Role
                    };
                    // IsAdmin is set only for the UniversalAdmin role; other roles are known to
                    // the permission system only through RoleString.
                    if (user.Role == RoleType.UniversalAdmin.ToString())
                    {
                        kvmu.IsAdmin = true;
                    }
                }
            }
            return apiUser;
        }

        public void EditUser(User user, string username)
        {
            using (var context = new SwitchingManagerContext())
            {
                Database.Model.User model = context.Users.FirstOrDefault(x => x.Id == (ulong)user.Id);
                // A null or empty password means the stored hash is kept.
                if (user.Password != null && user.Password != string.Empty)
                {
                    model.Password = UserService.HashPassword(user.Password);
                }

                // Non-admin roles are always applied. UniversalAdmin is applied only while the
                // stored admin count is under the limit. Example: with AllowedAdmins = 3 and two
                // admins stored, promotion succeeds; with three stored, the role is left
                // unchanged.
                if (user.Role != null && user.Role != string.Empty)
                {
                    int adminCount = context.Users.Where(x => x.Role == RoleType.UniversalAdmin.ToString()).Count();
                    if (user.Role != RoleType.UniversalAdmin.ToString())
                    {
                        //Update Role to Non-Admin
                        model.Role = user.Role;
                    }
                    else if (adminCount < Licensing.AllowedAdmins)
                    {
                        //Update Role to Admin
                        model.Role = user.Role;
                    }
                }
                _logger.Debug($"User: {username}, edited User {model.Username}");
                context.SaveChanges();

                // Called after SaveChanges, so the permission-system refresh happens only once the
                // new password or role is stored.
                KVM.Protocol.PermissionSystem.User.UpdateUserCredentials(user.Id);
            }
        }

        public User GetUserByID(long ID)
        {
            User apiUser = null;
            using (var context = new SwitchingManagerContext())
            {
                Database.Model.User model = context.Users.Include(x => x.Groups).FirstOrDefault(x => x.Id == (ulong)ID);
                if (model != null)
                {
                    // Mapping happens only for a found row, so an unknown id returns null.
                    apiUser = Mapper.Map<User>(model);
                }
            }
            return apiUser;
        }

        public List<User> GetUsers()
        {
            List<User> apiUsers = null;
            using (var context = new SwitchingManagerContext())
            {
                //get all users from db
                List<Database.Model.User> users = context.Users.Include(x => x.Groups).ToList();

                // The requester is loaded with groups so that their role and first group can
                // decide the filter below.
                Database.Model.User parentuser = context.Users.Include(x => x.Groups).FirstOrDefault(x => x.Id == (ulong)RequestSenderUserID);

                //filter users if parent is "GroupAdmin"
                if (parentuser != null && parentuser.Role == RoleType.GroupAdmin.ToString())
                {
                    // For a GroupAdmin, only users whose first group has the same id as the
                    // admin's first group are kept. An admin with no groups gives a null id, which
                    // matches no user, so the list comes back empty. Users with no groups are
                    // always excluded here.
                    var groupAdminGroup = parentuser.Groups.FirstOrDefault();
                    users = users.Where(x => x.Groups.Count > 0 && x.Groups.ElementAt(0).Id == groupAdminGroup?.Id).ToList();
                }

                apiUsers = Mapper.Map<List<Database.Model.User>, List<User>>(users);
            }
            return apiUsers;
        }

        /// <summary>
        /// Returns false when no user has this id; in that case the permission system is not
        /// touched either.
        /// </summary>
        public bool RemoveUser(long ID, string username)
        {
            bool success = false;
            using (var context = new SwitchingManagerContext())
            {
                Database.Model.User model = context.Users.FirstOrDefault(x => x.Id == (ulong)ID);
                if (model != null)
                {
                    // The permission-system user is removed before the database row, using the id
                    // of the entity that was just found.
                    var kvmuser = Authority.GetUsers().FirstOrDefault(user => user.Id == (long)model.Id);
                    Authority.RemoveAuthority(kvmuser);

                    context.Users.Remove(model);
                    context.SaveChanges();
                    _logger.Debug($"User: {username}, removed User {model.Username}");
                    success = true;
                }
            }
            return success;
        }
    }
}
