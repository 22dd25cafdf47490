using System;
using System.Collections.Generic;
using System.Threading;

namespace Pridavex.AuthAnvilOnDemand.AARadius
{
    /// <summary>
    /// A managed completion port: a queue of objects handed to waiting IOCPHandles, with at most
    /// one active thread per processor.
    /// </summary>
    public class ManagedIOCP
    {
        private readonly Queue<object> objects = new Queue<object>();
        private readonly Queue<IOCPHandle> handles = new Queue<IOCPHandle>();
        private readonly int maxActiveThreads = Environment.ProcessorCount;
        private int activeThreads;

        public bool IsRunning { get; } = true;

        /// <summary>
        /// Takes an active slot; false when all slots are taken.
        /// </summary>
        internal bool IncrementActiveThreads()
        {
            int current;
            do
            {
                current = activeThreads;
                if (current >= maxActiveThreads)
                    return false;
            } while (Interlocked.CompareExchange(ref activeThreads, current + 1, current) != current);
            return true;
        }

        internal void DecrementActiveThreads()
        {
            Interlocked.Decrement(ref activeThreads);
        }

        internal object GetNextObject(ref bool isEmpty)
        {
            lock (objects)
            {
                isEmpty = objects.Count == 0;
                return isEmpty ? null : objects.Dequeue();
            }
        }

        internal void QueueIOCPHandle(IOCPHandle handle)
        {
            lock (handles)
            {
                handles.Enqueue(handle);
            }
        }
    }

    public class ManagedIOCPException : Exception
    {
        public ManagedIOCPException(string message)
            : base(message)
        {
        }
    }
}
