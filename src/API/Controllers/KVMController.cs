/*
 * Gives MVC controllers a helper that maps the caller's NameIdentifier claim to a username by
 * scanning all users in a fresh database context, returning "error" when none matches.
 */
using Database;
using Database.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using API.Interfaces;
using System.Security.Claims;

namespace API.Controllers
{
    public class KVMController : Controller
    {
        /// <summary>
        /// NonAction keeps this public method from being routed as an endpoint, and the ApiExplorer
        /// setting hides it from API descriptions.
        /// </summary>
        [NonAction]
        [ApiExplorerSettings(IgnoreApi = true)]
        public string getUserOfRequest()
        {
            string id = this.User.FindFirst(ClaimTypes.NameIdentifier).Value;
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
    }
}
