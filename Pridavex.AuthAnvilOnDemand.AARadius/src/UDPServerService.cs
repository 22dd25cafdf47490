using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;

namespace Pridavex.AuthAnvilOnDemand.AARadius
{
    /// <summary>
    /// A multi-threaded UDP server service.
    /// </summary>
    public abstract class UDPServerService : ServiceBase
    {
        #region Private members

        // udpPort is the port we'll be listening for packets on. It must be non-negative.
        private readonly int udpPort;

        // bindIP is the local IP address we'll bind to. Defaults to all interfaces (IPAddress.Any).
        private readonly IPAddress bindIP;

        // UDPServer uses a packet buffer object pool to avoid constant allocation/deallocation of packet buffer structs.
        private readonly ObjectPool packetBufferPool;

        // locking object for updating access to the rwOperationCount and shutdownFlag fields.
        private readonly ReaderWriterLock rwLock = new ReaderWriterLock();

        // udpSocket is our main worker socket.
        private Socket udpSocket;

        // rwOperationCount holds the number of currently executing async read/write callbacks (thread-safe handling...see StopIO method).
        private int rwOperationCount;

        // shutdownFlag indicates if the server is running or not.
        private bool shutdownFlag = true;

        private bool debug;

        /// <summary>
        /// Abstract function called when the datagram received buffer is ready for processing by derived classes.
        /// </summary>
        /// <param name="buffer">
        /// The received <see cref="UDPPacketBuffer"/> object.
        /// </param>
        protected abstract void PacketReceived(UDPPacketBuffer buffer);

        /// <summary>
        /// Abstract function called when the datagram send buffer has completed transmission.
        /// </summary>
        /// <param name="buffer">
        /// The sent <see cref="UDPPacketBuffer"/> object.
        /// </param>
        /// <param name="bytesSent">
        /// The number of bytes that were transferred.
        /// </param>
        protected abstract void PacketSent(UDPPacketBuffer buffer, int bytesSent);
        #endregion

        #region Constructors

        /// <summary>
        /// Base constructor, binds to all available network interfaces (IPAddress.Any).
        /// </summary>
        /// <param name="port">
        /// The port to listen on. This service will exit immediately with an invalid port.
        /// </param>
        /// <param name="bufferCount">
        /// The ObjectPool leased buffer count.
        /// </param>
        /// <param name="serviceName">
        /// The service name to use for the event log.
        /// </param>
        public UDPServerService(int port, int bufferCount, string serviceName)
            : this(IPAddress.Any, port, bufferCount, serviceName)
        {
        }

        /// <summary>
        /// Overload Constructor. Constructs a UDP server instance that binds to a particular IP, bufferCount <see cref="UDPPacketBuffer"/> packet buffer handling objects are created ahead of time and go through <see cref="PacketReceived" />/<see cref="PacketSent"/> cycles.
        /// </summary>
        /// <param name="ip">
        /// The local <see cref="IPAddress"> to bind to.
        /// </param>
        /// <param name="port">
        /// The port to listen on. This service will exit immediately with an invalid port.
        /// </param>
        /// <param name="bufferCount">
        /// The number of packet buffers to allocate.
        /// </param>
        /// <param name="serviceName">
        /// The service name to use for the event log.
        /// </param>
        public UDPServerService(IPAddress ip, int port, int bufferCount, string serviceName)
        {
            bindIP = ip;
            ServiceName = serviceName;

            // Cache port number and calculate out max packet size
            this.udpPort = port;
            // bufferCount buffers are created up front. For example, a count of 32 fills the pool
            // with 32 before the first receive.
            packetBufferPool = new ObjectPool(new PacketBufferFactory());
            for (int i = 0; i < bufferCount; i++)
                packetBufferPool.AddToPool(new UDPPacketBuffer());
        }
        #endregion

        #region Public members

        /// <summary>
        /// Called by the operating system when the current <see cref="UDPServerService"> instance is first initialized (so in and of itself, this is not the constructor).
        /// </summary>
        /// <param name="args">
        /// System arguments.
        /// </param>
        protected override void OnStart(string[] args)
        {
            // shutdownFlag starts true, so this block runs only when the server is stopped. A
            // second start is ignored.
            if (shutdownFlag)
            {
                try
                {
                    // Create udp socket
                    IPEndPoint ipEndPoint = new IPEndPoint(bindIP, udpPort);

                    if (debug)
                    {
                        Log.LogEvent(string.Format("BindIP: {0}; udpPort: {1}", bindIP, udpPort), EventLogEntryType.Information, 0);
                    }
                    udpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

                    if (debug)
                    {
                        Log.LogEvent("Socket Created", EventLogEntryType.Information, 0);
                    }
                    udpSocket.Bind(ipEndPoint);

                    if (debug)
                    {
                        Log.LogEvent("Socket Bound", EventLogEntryType.Information, 0);
                    }
                }
                catch (SocketException e)
                {
                    Log.LogEvent(string.Format("Unable to start service. Socket exception: {0}. Socket exception error code: {1}", e.Message, e.SocketErrorCode), EventLogEntryType.Error, 0);
                    Log.Exception(e);
                    throw;
                }

                try
                {
                    // This builds SIO_UDP_CONNRESET by hand: 0x80000000 | 0x18000000 | 0x0C =
                    // 0x9800000C.
                    int SIO_UDP_CONNRESET = unchecked((int)(0x80000000 | 0x18000000 | 0x0000000c));
                    // 12 defined in IOControlCode (see http://msdn.microsoft.com/en-us/library/system.net.sockets.iocontrolcode.aspx)
                    // however this does not work at this point in .NET 2.0 or .NET mono for unix
                    // see http://lists.ximian.com/pipermail/mono-docs-list/2006-November/003432.html
                    // this leads me to believe we are missing and enumeration value.
                    // this is defined in MSVC++ as _WSAIOW(IOC_VENDOR, 12)
                    // there are two ways to go
                    // we can move this bit of code to c++ and do the pinvoke and call the exposed c++ member
                    // or we can copy what winsock does, this is what we have done here and rely on the underlying
                    // stack to do the correct thing and throw not supported exceptions if not.

                    try
                    {
                        udpSocket.IOControl(SIO_UDP_CONNRESET, new byte[] { Convert.ToByte(false) }, null);
                    }
                    catch (Exception e)
                    {
                        // A stack without SIO_UDP_CONNRESET throws; receiving still starts below.
                        Log.LogEvent("IOControl(SIO_UDP_CONNRESET) is not supported: " + e.Message, EventLogEntryType.Warning, 0);
                    }

                    // Await incoming datagram
                    shutdownFlag = false;

                    AsyncBeginReceive();
                }
                catch (Exception e)
                {
                    Log.LogEvent("Error trying to IOControl and AsyncBeginReceive(). Exception: " + e.Message, EventLogEntryType.Error, 0);
                    Log.Exception(e);
                }
            }
        }

        /// <summary>
        /// Called by the operating system when the current <see cref="UDPServerService"> instance is stopped.
        /// </summary>
        protected override void OnStop()
        {
            if (!shutdownFlag)
            {

                // Flag is to be shutdown.
                rwLock.AcquireWriterLock(System.Threading.Timeout.Infinite);
                shutdownFlag = true;

                // shutdown udp socket (if already closed, has no effect).
                udpSocket.Close();

                // before releasing lock.
                rwLock.ReleaseWriterLock();

                // Wait for async calls to finish.
                while (rwOperationCount > 0)
                    Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Indicates if the server is currently running or not.
        /// </summary>
        public bool IsRunning
        {
            get
            { return !shutdownFlag; }
        }
        #endregion

        #region Packet Buffer Pool Management

        /// <summary>
        /// Leases a <see cref="UDPPacketBuffer"/> object from the <see cref="UDPServerService"> instance object pool.
        /// </summary>
        /// <returns>
        /// A free <see cref="UDPPacketBuffer"/> object.
        /// </returns>
        public UDPPacketBuffer AllocatePacketBuffer()
        {
            // The caller owns the leased buffer until it passes it to ReleasePacketBuffer.
            return (UDPPacketBuffer)packetBufferPool.GetObject();
        }

        /// <summary>
        /// Returns a <see cref="UDPPacketBuffer"/> object to the <see cref="UDPServerService"> instance object pool.
        /// </summary>
        /// <param name="buf">
        /// The <see cref="UDPPacketBuffer"/> object to return.
        /// </param>
        public void ReleasePacketBuffer(UDPPacketBuffer buf)
        {
            // The buffer is cleared before it is pooled, so the next lease never sees old packet
            // data.
            buf.Clear();
            packetBufferPool.AddToPool(buf);
        }
        #endregion

        #region Async Receive handling

        /// <summary>
        /// Starts an asynchronous receive operation to handle an inbound datagram.
        /// </summary>
        private void AsyncBeginReceive()
        {
            // Callbacks take the reader lock so they can run at the same time as each other while
            // OnStop is shut out. ReaderWriterLock allows the same thread to take the reader lock
            // again, which the nested call from AsyncEndReceive relies on.
            rwLock.AcquireReaderLock(System.Threading.Timeout.Infinite);
            if (!shutdownFlag)
            {
                // The count goes up before the receive is posted, so OnStop waits for its
                // callback. It comes down either in the catch below or in AsyncEndReceive.
                Interlocked.Increment(ref rwOperationCount);

                // Allocate receive buffer and start listening for a connection.
                UDPPacketBuffer buf = AllocatePacketBuffer();
                try
                {
                    // Start an asynchronous receive operation
                    udpSocket.BeginReceiveFrom(buf.Data, 0, UDPPacketBuffer.BUFFER_SIZE, SocketFlags.None, ref buf.RemoteEndPoint, AsyncEndReceive, buf);
                }
                catch (SocketException e)
                {
                    EventLog.WriteEntry(ServiceName, "A SocketException occurred in UDPServer.AsyncBeginReceive():\n\n" +
                                        e.Message, EventLogEntryType.Error);
                    Interlocked.Decrement(ref rwOperationCount);
                    ReleasePacketBuffer(buf);
                }
            }
            rwLock.ReleaseReaderLock();
        }

        /// <summary>
        /// EndReceive callback function. Hands off the received <see cref="UDPPacketBuffer"/> to the packet hanlding routine in the derived <see cref="UDPServerService"> instance.
        /// </summary>
        private void AsyncEndReceive(IAsyncResult iar)
        {
            rwLock.AcquireReaderLock(System.Threading.Timeout.Infinite);
            if (!shutdownFlag)
            {
                // At this point, the buf.remoteEp will be correct (returned through async state object).
                // Make sure to start listening for another packet immediately!
                AsyncBeginReceive();

                UDPPacketBuffer buf = (UDPPacketBuffer)iar.AsyncState;
                try
                {
                    // Determine .DataLength
                    buf.DataLength = udpSocket.EndReceiveFrom(iar, ref buf.RemoteEndPoint);

                    // This receive is finished, so its count is released before the possibly slow
                    // handler runs.
                    Interlocked.Decrement(ref rwOperationCount);

                    // Release lock before calling virtual method (we have been called on a separate thread anyway).
                    rwLock.ReleaseReaderLock();

                    // Call out to virtual method.
                    PacketReceived(buf);
                }
                catch (SocketException e)
                {
                    EventLog.WriteEntry(ServiceName, "A SocketException occurred in UDPServer.AsyncEndReceive():\n\n" +
                                        e.Message, EventLogEntryType.Error);
                    Log.Exception(e);
                    Interlocked.Decrement(ref rwOperationCount);
                    rwLock.ReleaseReaderLock();
                    ReleasePacketBuffer(buf);
                }
            }
            else
            {
                Interlocked.Decrement(ref rwOperationCount);
                rwLock.ReleaseReaderLock();
            }
        }
        #endregion

        #region Async Send handling

        /// <summary>
        /// Starts an asynchronous send operation to send a transmit datagram.
        /// </summary>
        /// <param name="buf">
        /// The buffer to send.
        /// </param>
        public void AsyncBeginSend(UDPPacketBuffer buf)
        {
            rwLock.AcquireReaderLock(System.Threading.Timeout.Infinite);
            if (!shutdownFlag)
            {
                try
                {
                    // This is paired with the decrement in AsyncEndSend, or with the one in the
                    // catch if the send never starts.
                    Interlocked.Increment(ref rwOperationCount);
                    udpSocket.BeginSendTo(buf.Data, 0, buf.DataLength, SocketFlags.None, buf.RemoteEndPoint, AsyncEndSend, buf);
                }
                catch (SocketException e)
                {
                    EventLog.WriteEntry(ServiceName, "A SocketException occurred in UDPServer.AsyncBeginSend():\n\n" +
                                        e.Message, EventLogEntryType.Error);
                    Log.Exception(e);
                    Interlocked.Decrement(ref rwOperationCount);
                }
            }
            rwLock.ReleaseReaderLock();
        }

        /// <summary>
        /// EndSend callback function. Hands off control of the sent buffer to the <see cref="PacketSent"/> function for the derived <see cref="UDPServerService"> instance.
        /// </summary>
        private void AsyncEndSend(IAsyncResult iar)
        {
            rwLock.AcquireReaderLock(System.Threading.Timeout.Infinite);
            if (!shutdownFlag)
            {
                UDPPacketBuffer buf = (UDPPacketBuffer)iar.AsyncState;
                try
                {
                    int sent = udpSocket.EndSendTo(iar);
                    // Call out to virtual method.
                    PacketSent(buf, sent);
                }
                catch (SocketException e)
                {
                    EventLog.WriteEntry(ServiceName, "A SocketException occurred in UDPServer.AsyncEndSend():\n\n" +
                                            e.Message, EventLogEntryType.Error);
                    Log.Exception(e);
                }
            }
            // The decrement runs on every path, including shutdown and failure, so the wait loop
            // in OnStop can finish.
            Interlocked.Decrement(ref rwOperationCount);
            rwLock.ReleaseReaderLock();
        }
        #endregion
    }
}
