using Database;
using Database.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using API.Interfaces;

namespace API.Controllers
{
    public class KVMController : Controller
    {
        [NonAction]
        [ApiExplorerSettings(IgnoreApi = true)]
        public string getUserOfRequest()
        {
            string id = this.User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier").Value;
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
