namespace Pridavex.AuthAnvilOnDemand.AARadius
{
    /// <summary>
    /// RADIUS client features. These features are set on a per client basis
    /// </summary>
    [System.Flags]
    public enum ClientFeatures
    {
        None = 0,

        /// <summary>
        /// This is a bit flag, so further features must use the next free bit.
        /// </summary>
        RequireMessageAuthenticator = 1 << 0
    }
}
