/*
 * Holds one UDP datagram for reuse: a fixed 4224-byte array, the count of bytes in use and the
 * remote endpoint.
 */
using System;
using System.Net;

namespace Pridavex.AuthAnvilOnDemand.AARadius
{
    public class UDPPacketBuffer : PoolableObject
    {
        public const int BUFFER_SIZE = 4224;

        public byte[] Data;
        public int DataLength;
        public EndPoint RemoteEndPoint;


        public UDPPacketBuffer()
        {
            Data = new byte[BUFFER_SIZE];
            RemoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
        }


        /// <summary>
        /// Zeroes every byte and resets the length and endpoint so that a reused buffer starts
        /// empty.
        /// </summary>
        public void Clear()
        {
            Array.Clear(Data, 0, BUFFER_SIZE);
            DataLength = 0;
            RemoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
        }
    }
}
