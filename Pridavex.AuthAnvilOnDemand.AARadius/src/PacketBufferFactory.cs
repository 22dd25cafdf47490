/*
 * Creates a new UDPPacketBuffer each time the object pool asks for one.
 */
namespace Pridavex.AuthAnvilOnDemand.AARadius
{
    public class PacketBufferFactory : PoolableObjectFactory
    {
        public override PoolableObject CreatePoolableObject()
        {
            return new UDPPacketBuffer();
        }
    }
}
