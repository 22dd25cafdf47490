/*
 * Data access contract for RADIUS clients, users and accounting records.
 */
using System.Collections.Generic;

namespace Pridavex.AuthAnvilOnDemand.AARadius
{
    public interface IRadiusDataAccess
    {
        /// <summary>
        /// Fills the passed dictionary by reference; the bool reports success.
        /// </summary>
        bool GetRadiusClients(ref Dictionary<string, string> dictionary);

        RadiusUser GetRadiusUser(string username);

        bool AddRadiusAccounting(RadiusAttributeCollection rac);
    }
}
