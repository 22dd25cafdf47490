/*
 * Supplies a Message-Authenticator attribute holding 16 zero bytes and a mapper that swaps any
 * such attribute for it, so HMAC-MD5 input can be rebuilt with the field zeroed.
 */
namespace Pridavex.AuthAnvilOnDemand.AARadius
{
    public static class MessageAuthenticatorUtils
    {
        public static RadiusAttribute EmptyMessageAuthenticator => new RadiusAttribute(RadiusAttributeType.MessageAuthenticator, new byte[16]);

        public static RadiusAttribute ReplaceMessageAuthenticatorWithEmpty(RadiusAttribute attribute)
        {
            if (attribute.AttributeType != RadiusAttributeType.MessageAuthenticator)
            {
                return attribute;
            }

            return EmptyMessageAuthenticator;
        }
    }
}
