namespace Pridavex.AuthAnvilOnDemand.AARadius
{
    /// <summary>
    /// The explicit numbers keep these values stable if they are stored or sent as integers.
    /// </summary>
    public enum AuthenticationResponse
    {
        Accept = 0,
        Reject = 1,
        Challenge = 2
    }
            
    public static class ExitCodes
    {
        public const int Success = 0;

        /// <summary>
        /// Install failures return -1 so they can be told apart from runtime failures (1).
        /// </summary>
        public const int InstallError = -1;

        public const int RuntimeError = 1;
    }
            
    /// <summary>
    /// The provision state.
    /// </summary>
    public enum ProvisionState
    {
        /// <summary>
        /// The explicit numbers keep the mapping to stored integer states fixed.
        /// </summary>
        Pending = 0,
        Created = 1,
        Provisioned = 2,
        Active = 3,
        Disabled = 4,
        Archived = 5
    }
}
