/*
 * Carries one authentication outcome; State and UserName are filled only for Challenge outcomes.
 */
namespace Pridavex.AuthAnvilOnDemand.AARadius
{
    internal class AuthenticationResult
    {
        public string UserName { get; set; }
        public AuthenticationResponse Response { get; set; }
        public string State { get; set; }
        public string Content { get; set; }
    }
}
