using System.Collections.Generic;
using System.Linq;
using KVM.Protocol;
using KVM.Protocol.Classes.Extender;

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
    }
}
