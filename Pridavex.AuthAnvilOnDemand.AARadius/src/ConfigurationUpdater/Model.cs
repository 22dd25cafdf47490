/*
 * Data shapes that Json.NET fills from a downloaded agent profile; the updater pairs the
 * Configuration and ProtectedConfiguration halves in RadiusComboConfigObject.
 */
using System;
using System.Collections.Generic;

#pragma warning disable
namespace Pridavex.AuthAnvilOnDemand.AARadius.ConfigurationUpdater
{
    public class RadiusComboConfigObject
    {
        public RootRadiusConfigObject RootConfig { get; set; }
        public RootClientObject ClientConfig { get; set; }
    }
    public class RootRadiusConfigObject
    {
        public string Type { get; set; }
        /// <summary>
        /// Kept as text; int.Parse runs only when it differs from the current port's string, so
        /// non-numeric text throws there.
        /// </summary>
        public string RadiusPort { get; set; }
        public string PolicyId { get; set; }
    }
    public class Policy
    {
        public string label { get; set; }
        public string value { get; set; }
    }

    public class Client
    {
        public string name { get; set; }
        /// <summary>
        /// Used as a dictionary key, so a duplicate ip makes the whole client list fail.
        /// </summary>
        public string ip { get; set; }
        public string password { get; set; }
        public Policy policy { get; set; }
        public ClientFeatures features { get; set; }
    }

    public class RootClientObject
    {
        public string Type { get; set; }
        public List<Client> Clients { get; set; }
    }
}
