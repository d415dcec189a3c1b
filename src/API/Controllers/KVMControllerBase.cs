using System;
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
            string id = User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier").Value;
            using (SwitchingManagerContext switchingManagerContext = new SwitchingManagerContext())
            {
                foreach (User user in switchingManagerContext.Users)
                {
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
            string id = User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier").Value;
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
