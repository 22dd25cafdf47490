/*
 * Describes an agent for Newtonsoft JSON output. Type has no setter and always emits a fixed
 * @odata.type value; the other properties are plain stored values.
 */
using System;
using Newtonsoft.Json;

namespace Pridavex.AuthAnvilOnDemand.AARadius
{
    public class AgentProfile
    {
        /// <summary>
        /// The JSON name starts with @, so the attribute is needed to map it to this property.
        /// </summary>
        [JsonProperty( PropertyName = "@odata.type" )]
        public string Type
        {
            get { return "#Pridavex.AuthAnvil.Models.DirSyncAgentProfile"; }
        }

        public string ClientId { get; set; }

        public string AgentName { get; set; }

        public string AgentType { get; set; }

        public string Version { get; set; }

        public string IconUrl { get; set; }

        public ProvisionState ProvisioningState { get; set; }

        public AgentProvisioningBasicStatus StatusAction { get; set; }

        public string Configuration { get; set; }

        public string ProtectedConfiguration { get; set; }
    }
}
