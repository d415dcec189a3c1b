/*
 * Group and user management; Program registers RoleBasedService for it once per request.
 */
using System.Collections.Generic;
using API.Models.Groups;
using API.Models.Users;
using AutoMapper;

namespace API.Interfaces.RoleBased
{
    public interface IRoleBasedService
    {
        IMapper Mapper { get; set; }
        /// <summary>
        /// Settable together with Mapper, so these values belong to one request's instance.
        /// </summary>
        long RequestSenderUserID { get; set; }
        Group CreateGroup(string name, bool viewOnly, string username);
        void EditGroup(long id, string newName, string username);
        void EditGroupAccess(long id, bool newAccess, string username);
        bool RemoveGroup(long id, string username);
        List<Group> GetGroups();
        Group GetGroupByID(long id);
        /// <summary>
        /// User ids are long and extender ids are ulong, matching the two lists of Group.
        /// </summary>
        void AssignUsersToGroup(List<long> userIDs, long groupID, string username);
        void RemoveUsersFromGroup(List<long> userIDs, long groupID, string username);
        void AssignExtenderToGroup(List<ulong> extenderIDs, long groupID, string username);
        void RemoveExtenderFromGroup(List<ulong> extenderIDs, long groupID, string username);
        User CreateUser(User user, string username);
        void EditUser(User user, string username);
        List<User> GetUsers();
        User GetUserByID(long id);
        /// <summary>
        /// RemoveUser and RemoveGroup report their result as a bool, while the edit and assign
        /// methods return nothing.
        /// </summary>
        bool RemoveUser(long id, string username);
    }
}
