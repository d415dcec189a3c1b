using System.Collections.Generic;
using System.Linq;
using System.Net;
using KVM.Protocol;
using KVM.Protocol.Classes;
using KVM.Protocol.Classes.Extender;
using KVM.Protocol.EnumCollection;
using Microsoft.AspNetCore.Mvc;

namespace API.Helpers
{
    /// <summary>
    /// What the services share in their use of the KVM stack
    /// </summary>
    public static class KvmHelpers
    {
        public static BaseKvmExtender FindExtender(string extenderID)
        {
            return KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(extenderID));
        }

        /// <summary>
        /// The extenders of the ids; unknownId is the first id that is not found, else null
        /// </summary>
        public static List<BaseKvmExtender> FindExtenders(string[] extenderIDs, out string unknownId)
        {
            if (extenderIDs == null)
            {
                extenderIDs = new string[0];
            }
            unknownId = extenderIDs.FirstOrDefault(x => FindExtender(x) == null);
            return extenderIDs.Select(FindExtender).ToList();
        }

        public static IActionResult ToActionResult(this ServiceResult result)
        {
            switch (result.Type)
            {
                case ServiceResultType.Success:
                    return new OkResult();
                case ServiceResultType.Conflict:
                    return new ConflictObjectResult(result.Message);
                case ServiceResultType.NotFound:
                    return new NotFoundObjectResult(result.Message);
                case ServiceResultType.BadRequest:
                    return new BadRequestObjectResult(result.Message);
                default:
                    return new StatusCodeResult((int)HttpStatusCode.InternalServerError);
            }
        }
    }
}
