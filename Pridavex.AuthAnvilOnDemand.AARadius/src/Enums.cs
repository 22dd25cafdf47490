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

    /// <summary>
    /// RADIUS attribute types (RFC 2865, RFC 3579) used by this server.
    /// </summary>
    public enum RadiusAttributeType : byte
    {
        UserName = 1,
        UserPassword = 2,
        CHAPPassword = 3,
        ReplyMessage = 18,
        State = 24,
        ProxyState = 33,
        MessageAuthenticator = 80
    }

    /// <summary>
    /// RADIUS packet codes (RFC 2865). Byte-based so a packet's code byte can be checked with
    /// Enum.IsDefined; Unknown is no RADIUS code.
    /// </summary>
    public enum RadiusCodeType : byte
    {
        Unknown = 0,
        AccessRequest = 1,
        AccessAccept = 2,
        AccessReject = 3,
        AccessChallenge = 11
    }
}
