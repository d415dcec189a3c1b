/*
 * Serves HTTP endpoints for managing groups and users and for putting users and extenders into
 * groups. Each action hands the work to the role-based service. When that succeeds, it sends a
 * small change message through the web-socket service so connected clients can refresh. Group and
 * extender actions need the UniversalAdmin role, while user actions and user membership also admit
 * GroupAdmin. Most changing calls pass the value of getUserOfRequest to the service, and
 * CreateUser and GetUsers first store the sender's numeric id on the service. The account named
 * "admin" cannot be deleted and cannot be moved off UniversalAdmin.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using API.Interfaces;
using API.Interfaces.RoleBased;
using API.Models.Users;
using API.Services.Payload;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;


namespace API.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class RoleBasedController : KVMController
    {
        /// <summary>
        /// This controller writes to the service's Mapper and RequestSenderUserID properties as
        /// well as calling its methods. Those assignments must come before the calls made in the
        /// same request.
        /// </summary>
        private IRoleBasedService _roleBasedService;
        private IWebSocketService _webSocketService;

        public RoleBasedController(IRoleBasedService roleBasedService, IMapper mapper, IWebSocketService webSocketService)
        {
            _roleBasedService = roleBasedService;
            // The mapper is stored on the service instead of being kept here, so it is in place
            // before any action method calls into the service.
            _roleBasedService.Mapper = mapper;
            _webSocketService = webSocketService;
        }
        
        [Authorize(Roles = "UniversalAdmin")]
        [HttpPost("creategroup")]
        public IActionResult CreateGroup([FromBody] Models.Groups.NewGroup newGroup)
        {
            // A null result is the service's signal that the name is already taken. The action
            // then returns 409 and sends no message.
            Models.Groups.Group resultGroup = _roleBasedService.CreateGroup(newGroup.Name, newGroup.ViewOnly, getUserOfRequest());
            if (resultGroup == null)
            {
                return new ConflictObjectResult("Group is already exist: " + newGroup.Name);
            }

            // Clients receive only the new id as a string. The full group goes back in the
            // response body.
            GroupCreate groupCreateMessage = new GroupCreate {GroupId = resultGroup.Id.ToString()};
            _webSocketService.InformClients(groupCreateMessage);
            

            return new OkObjectResult(resultGroup);
        }

        [Authorize(Roles = "UniversalAdmin")]
        [HttpPost("editGroup")]
        public IActionResult EditGroup([FromQuery] long id, string newName)
        {
            // No result from the service is read here. The message below goes out, and 200
            // follows, whenever the call returns without throwing.
            _roleBasedService.EditGroup(id, newName, getUserOfRequest());
            
            GroupEdit groupEditMessage = new GroupEdit {GroupId = id.ToString()};
            _webSocketService.InformClients(groupEditMessage);

            return new OkResult();
        }
        
        [Authorize(Roles = "UniversalAdmin")]
        [HttpPost("editGroupAccess")]
        public IActionResult EditGroupAccess([FromQuery] long id, bool newAccess)
        {
            _roleBasedService.EditGroupAccess(id, newAccess, getUserOfRequest());
            // An access change sends the same GroupEdit message as a rename.
            GroupEdit groupEditMessage = new GroupEdit {GroupId = id.ToString()};
            _webSocketService.InformClients(groupEditMessage);

            return new OkResult();
        }

        [Authorize(Roles = "UniversalAdmin")]
        [HttpDelete("removegroupbyid")]
        public IActionResult RemoveGroup([FromQuery] long id)
        {
            // False means the service found no group with that id. The removal message is sent
            // only on true.
            bool successful = _roleBasedService.RemoveGroup(id, getUserOfRequest());
            if (successful)
            {
                GroupRemove groupRemoveMessage = new() {GroupId = id.ToString()};
                _webSocketService.InformClients(groupRemoveMessage);
                return new OkResult();
            }
            else
            {
                return new NotFoundObjectResult("group was not found");
            }
        }

        [Authorize(Roles = "UniversalAdmin")]
        [HttpGet("getgroups")]
        public IActionResult GetGroups()
        {
            // The service's full list is returned as is, with no filtering in this action.
            List<Models.Groups.Group> groups = _roleBasedService.GetGroups();
            return new OkObjectResult(groups);
        }

        [Authorize(Roles = "UniversalAdmin")]
        [HttpGet("getgroupbyid")]
        public IActionResult GetGroupByID([FromQuery] long id)
        {
            Models.Groups.Group foundGroup = _roleBasedService.GetGroupByID(id);
            if (foundGroup == null)
            {
                return NotFound();
            }
            return new OkObjectResult(foundGroup);
        }

        [Authorize(Roles = "UniversalAdmin,GroupAdmin")]
        [HttpPost("assignuserstogroup")]
        public IActionResult AssignUsersToGroup([FromBody] Models.Groups.UsersToGroup usersToGroup)
        {
            // Membership is changed first. The message sent afterwards repeats the ids from the
            // request, not ids confirmed by the service.
            _roleBasedService.AssignUsersToGroup(usersToGroup.UserIDs, usersToGroup.GroupID, getUserOfRequest());
            
            GroupAssignUsers groupAssignUsersMessage = new GroupAssignUsers();
            // ConvertAll turns the numeric id list into strings for the message; for example, [3,
            // 7] becomes ["3", "7"].
            groupAssignUsersMessage.UserIds = usersToGroup.UserIDs.ConvertAll(x => x.ToString());
            groupAssignUsersMessage.GroupId = usersToGroup.GroupID.ToString();
            _webSocketService.InformClients(groupAssignUsersMessage);
            
            return new OkResult();
        }
        
        [Authorize(Roles = "UniversalAdmin,GroupAdmin")]
        [HttpDelete("removeusersfromgroup")]
        public IActionResult RemoveUsersFromGroup([FromBody] Models.Groups.UsersToGroup usersToGroup)
        {
            // The ids come from a JSON body sent with a DELETE request. After the removal call,
            // the body's ids are sent back out as strings in a GroupRemoveUsers message.
            _roleBasedService.RemoveUsersFromGroup(usersToGroup.UserIDs, usersToGroup.GroupID, getUserOfRequest());
            
            GroupRemoveUsers groupRemoveUsersMessage = new GroupRemoveUsers();
            groupRemoveUsersMessage.UserIds = usersToGroup.UserIDs.ConvertAll(x => x.ToString());
            groupRemoveUsersMessage.GroupId = usersToGroup.GroupID.ToString();
            _webSocketService.InformClients(groupRemoveUsersMessage);
            
            return new OkResult();
        }
        
        [Authorize(Roles = "UniversalAdmin")]
        [HttpPost("assignextenderstogroup")]
        public IActionResult AssignExtendersToGroup([FromBody] Models.Groups.ExtendersToGroup extendersToGroup)
        {
            // Unlike user membership, extender membership is limited to UniversalAdmin. The
            // extender ids from the request are sent out as strings after the service call.
            _roleBasedService.AssignExtenderToGroup(extendersToGroup.ExtenderIDs, extendersToGroup.GroupID, getUserOfRequest());

            GroupAssignExtenders groupAssignExtendersMessage = new GroupAssignExtenders();
            groupAssignExtendersMessage.ExtenderIds = extendersToGroup.ExtenderIDs.ConvertAll(x => x.ToString());
            groupAssignExtendersMessage.GroupId = extendersToGroup.GroupID.ToString();
            _webSocketService.InformClients(groupAssignExtendersMessage);
            
            return new OkResult();
        }
        
        [Authorize(Roles = "UniversalAdmin")]
        [HttpDelete("removeextendersfromgroup")]
        public IActionResult RemoveExtendersFromGroup([FromBody] Models.Groups.ExtendersToGroup extendersToDeleteFromGroup)
        {
            // The extender list comes from the body of a DELETE request, so clients must attach
            // JSON to the DELETE.
            _roleBasedService.RemoveExtenderFromGroup(extendersToDeleteFromGroup.ExtenderIDs, extendersToDeleteFromGroup.GroupID, getUserOfRequest());
            
            GroupRemoveExtenders groupRemoveExtenders = new GroupRemoveExtenders();
            groupRemoveExtenders.ExtenderIds = extendersToDeleteFromGroup.ExtenderIDs.ConvertAll(x => x.ToString());
            groupRemoveExtenders.GroupId = extendersToDeleteFromGroup.GroupID.ToString();
            _webSocketService.InformClients(groupRemoveExtenders);
            
            return new OkResult();
        }

        [Authorize(Roles = "UniversalAdmin,GroupAdmin")]
        [HttpPost("createuser")]
        public IActionResult CreateUser([FromBody] User user)
        {
            // This is set just before CreateUser so the service holds this request's sender id
            // during the call. The value is 0 when the claim is missing or not numeric.
            _roleBasedService.RequestSenderUserID = GetRequestSenderUserID();
            User resultUser = _roleBasedService.CreateUser(user, getUserOfRequest());

            // A null result means the username is already taken. The action returns 409 and sends
            // no message.
            if (resultUser == null)
            {
                return new ConflictObjectResult("User already exists: " + user.Username);
            }

            UserCreate userCreateMessage = new() { UserId = resultUser.Id.ToString() };
            _webSocketService.InformClients(userCreateMessage);

            return new OkObjectResult(resultUser);
        }

        [Authorize(Roles = "UniversalAdmin,GroupAdmin")]
        [HttpPost("editUser")]
        public IActionResult EditUser([FromBody] User user)
        {
            // This runs before the existence lookup. An edit of a user named "admin" is refused
            // with 405 unless Role is the exact text "UniversalAdmin". For example, Username
            // "admin" with Role "GroupAdmin" returns 405 whatever the Id is.
            if (user.Username == "admin" && user.Role != System.Enum.GetName(typeof(Database.RoleType), Database.RoleType.UniversalAdmin))
            {
                return new ContentResult
                {
                    StatusCode = StatusCodes.Status405MethodNotAllowed,
                    Content = "Not allowed to change role of: admin"
                };
            }

            // An unknown id returns 404 before EditUser is called, so the edit message is sent
            // only for users that exist.
            if (_roleBasedService.GetUserByID(user.Id) == null)
            {
                return new NotFoundResult();
            }

            _roleBasedService.EditUser(user, getUserOfRequest());
            
            UserEdit userEditMessage = new() { UserId = user.Id.ToString() };
            _webSocketService.InformClients(userEditMessage);

            return new OkResult();
        }
        
        [Authorize(Roles = "UniversalAdmin,GroupAdmin")]
        [HttpGet("getusers")]
        public IActionResult GetUsers()
        {
            // As in CreateUser, the sender's id is stored on the service before GetUsers is
            // called.
            this._roleBasedService.RequestSenderUserID = this.GetRequestSenderUserID();
            
            List<User> users = _roleBasedService.GetUsers();
            return new OkObjectResult(users);
        }

        [Authorize(Roles = "UniversalAdmin,GroupAdmin")]
        [HttpGet("getuserbyid")]
        public IActionResult GetUserById([FromQuery] long id)
        {
            User foundUser = _roleBasedService.GetUserByID(id);
            if (foundUser == null)
            {
                return NotFound();
            }
            return new OkObjectResult(foundUser);
        }
        
        [Authorize(Roles = "UniversalAdmin,GroupAdmin")]
        [HttpDelete("removeuserbyid")]
        public IActionResult RemoveUser([FromQuery] long id)
        {
            // The user is loaded first so the 404 case and the "admin" guard are both decided
            // before anything is removed.
            var userToBeDeleted = _roleBasedService.GetUserByID(id);

            if (userToBeDeleted == null)
            {
                return new NotFoundResult();
            }

            // The account named "admin" is refused with 405 and is never passed to RemoveUser.
            if (userToBeDeleted != null && userToBeDeleted.Username == "admin")
            {
                return new ContentResult
                {
                    StatusCode = StatusCodes.Status405MethodNotAllowed,
                    Content = "Not allowed to delete the following user: admin"
                };
            }

            // If the service returns false even though the lookup found the user, the action still
            // returns 404. The UserRemoteEvent message is sent only on true.
            bool successful = _roleBasedService.RemoveUser(id, getUserOfRequest());
            if (successful)
            {
                UserRemoteEvent userRemoteEvent = new UserRemoteEvent(){ UserId = id.ToString()};
                _webSocketService.InformClients(userRemoteEvent);
                return new OkResult();
            }
            else
            { 
                return new NotFoundResult();
            }
        }

        /// <summary>
        /// Takes the first NameIdentifier claim and parses it as a long. A missing claim
        /// (FirstOrDefault gives null) or text such as "abc" leaves 0, while "42" gives 42.
        /// </summary>
        private long GetRequestSenderUserID()
        {
            string authenticatedUserId = ((ClaimsIdentity)User.Identity).Claims.Where(c => c.Type == ClaimTypes.NameIdentifier).Select(c => c.Value).FirstOrDefault();
            long authenticateUserIdAsLong = 0;
            long.TryParse(authenticatedUserId, out authenticateUserIdAsLong);
            return authenticateUserIdAsLong;
        }
    }
}
