/*
 * Supplies API controllers with lookups of the caller's username and role. Each lookup reads the
 * NameIdentifier claim and scans all users in a new database context, disposed afterwards, for a
 * matching id. Both lookups require that claim to be present.
 */
using System;
using System.Security.Claims;
using Database;
using Database.Model;
using log4net;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace API.Controllers
{
    public class KVMControllerBase : ControllerBase
    {
        protected string GetUserOfRequest()
        {
            string id = User.FindFirst(ClaimTypes.NameIdentifier).Value;
            using (SwitchingManagerContext switchingManagerContext = new SwitchingManagerContext())
            {
                foreach (User user in switchingManagerContext.Users)
                {
                    // Ids are compared as strings, so the claim must equal Id.ToString() exactly;
                    // for example "42" matches but "042" does not.
                    if (user.Id.ToString() == id)
                    {
                        return user.Username;
                    }
                }
            }
            return "error";
        }
        
        protected RoleType GetUserRoleOfRequest()
        {
            string id = User.FindFirst(ClaimTypes.NameIdentifier).Value;
            // Viewer is returned when no user matches; a stored role that is not a RoleType name
            // makes the case-sensitive Enum.Parse throw.
            RoleType role = RoleType.Viewer;
             
            using (SwitchingManagerContext switchingManagerContext = new SwitchingManagerContext())
            {
                foreach (User user in switchingManagerContext.Users)
                {
                    if (user.Id.ToString() == id)
                    {
                        role = (RoleType) Enum.Parse(typeof(RoleType), user.Role);
                        break;
                    }
                }
            }

            return role;
        }
    }
}
