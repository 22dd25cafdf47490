using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;

namespace Pridavex.AuthAnvilOnDemand.AARadius
{
    /// <summary>
    /// Represents the Handler to return IOCP object.
    /// </summary>
    public class IOCPHandle
    {
        /// <summary>
        /// _active is 0 when idle. It is 1 after a Wait handed out an object while still holding
        /// the slot from IncrementActiveThreads. A value of 2 is cleared without releasing any
        /// slot.
        /// </summary>
        private ManagedIOCP _mIOCP;
        private Thread _owningThread;
        private bool _waitingOnIOCP = false;
        internal int _active = 0;

        private AutoResetEvent _event = new AutoResetEvent(false);
        private bool _firstRun = true;

        internal IOCPHandle(ManagedIOCP mIOCP, Thread owningThread)
        {
            _mIOCP = mIOCP;
            _owningThread = owningThread; 
        }

        internal void SetEvent()
        {
            _event.Set();
        }
        
        internal void Close()
        {
            _event.Close();
        }

        internal void InvalidateOwningManagedIOCP()
        {
            _mIOCP = null;
        }

        /// <summary>
        /// Blocked call until a valid IOCP object is got or thread is deadlocked.
        /// </summary>
        public object Wait()
        {
            if (_mIOCP != null)
            {
                try
                {
                    // The slot taken by the previous successful Wait is released here. A thread
                    // therefore counts as active only between getting an object and its next Wait.
                    if (_active == 1)
                    {
                        _mIOCP.DecrementActiveThreads();
                        _active = 0;
                    }
                    else if (_active == 2)
                    {
                        _active = 0;
                    }

                    // The handle is queued with the owner once, on first use. After that it is
                    // requeued each time it obtains an object.
                    if (_firstRun)
                    {
                        _mIOCP.QueueIOCPHandle(this);
                        _firstRun = false;
                    }

                    object returnObj = null;
                    // An object is taken only while the owner is running and grants an active
                    // slot. If the queue is empty, the slot is given back before blocking, so idle
                    // waiters are never counted as active. SetEvent wakes the thread to retry.
                    while (true)
                    {
                        if (_mIOCP.IsRunning)
                        {
                            if (_mIOCP.IncrementActiveThreads())
                            {
                                bool isEmpty = false;
                                returnObj = _mIOCP.GetNextObject(ref isEmpty);

                                if (isEmpty == false)
                                    break;

                                _mIOCP.DecrementActiveThreads();

                                _waitingOnIOCP = true;
                                _event.WaitOne();
                                _waitingOnIOCP = false;
                            }
                            else
                            {
                                _waitingOnIOCP = true;
                                _event.WaitOne();
                                _waitingOnIOCP = false;
                            }
                        }
                        else
                        {
                            _waitingOnIOCP = true;
                            _event.WaitOne();
                            _waitingOnIOCP = false;
                        }
                    } //while
                    
                    // Marks the slot as held so the next Wait releases it.
                    _active = 1;
                    _mIOCP.QueueIOCPHandle(this);

                    return returnObj;
                }
                catch (Exception e)
                {
                    // A null _mIOCP here means the handle was invalidated while the thread was
                    // blocked, and that case is reported as ManagedIOCPException.
                    if (_mIOCP == null)
                        throw new ManagedIOCPException("Invalid ManagedIOCP instance. Check whether you have unregistered the current thread from the ManagedIOCP instance held by this IOCPHandle .or. ManagedIOCP instance is closed.");
                    else
                        throw e;

                } //catch
            }
            else
            {
                throw new ManagedIOCPException("Invalid ManagedIOCP instance. Check whether you have unregistered the current thread from the ManagedIOCP instance held by this IOCPHandle.or. ManagedIOCP instance is closed.");
            } //if-else
        }

        /// <summary>
        /// Blocked call until a valid IOCP object is got or thread is deadlocked.
        /// </summary>
        /// <param name="milliSec">Number of milliseconds to wait</param>
        /// <param name="timeOut">Indicates whether the method call timed out</param>
        public object Wait(int milliSec,ref bool timeOut)
        {
            // milliSec applies to each single wait, not to the whole call: a wake-up that finds
            // the queue empty starts a full new wait. timeOut is only ever set to true, so the
            // caller must pass it in as false.
            if (_mIOCP != null)
            {
                try
                {
                    if (_active == 1)
                    {
                        _mIOCP.DecrementActiveThreads();
                        _active = 0;
                    }
                    else if (_active == 2)
                    {
                        _active = 0;
                    }

                    if (_firstRun)
                    {
                        _mIOCP.QueueIOCPHandle(this);
                        _firstRun = false;
                    }

                    object returnObj = null;

                    while (true)
                    {
                        if (_mIOCP.IsRunning)
                        {
                            if (_mIOCP.IncrementActiveThreads())
                            {
                                bool isEmpty = false;
                                returnObj = _mIOCP.GetNextObject(ref isEmpty);

                                if (isEmpty == false)
                                    break;

                                _mIOCP.DecrementActiveThreads();

                                _waitingOnIOCP = true;

                                if (_event.WaitOne(milliSec, false) == false)
                                {
                                    // On timeout the call returns null.
                                    timeOut = true;
                                    _waitingOnIOCP = false;
                                    break;
                                }
                                _waitingOnIOCP = false;
                            }
                            else
                            {
                                _waitingOnIOCP = true;
                                if (_event.WaitOne(milliSec, false) == false)
                                {
                                    timeOut = true;
                                    _waitingOnIOCP = false;
                                    break;
                                }
                                _waitingOnIOCP = false;
                            }
                        }
                        else
                        {
                            _waitingOnIOCP = true;
                            if (_event.WaitOne(milliSec, false) == false)
                            {
                                timeOut = true;
                                _waitingOnIOCP = false;
                                break;
                            }
                            _waitingOnIOCP = false;
                        }

                    }//while
                    
                    // A timed-out wait holds no slot, so there is none for the next Wait to release.
                    if (!timeOut)
                        _active = 1;

                    _mIOCP.QueueIOCPHandle(this);

                    return returnObj;
                }
                catch (Exception e)
                {
                    if (_mIOCP == null)
                        throw new ManagedIOCPException("Invalid ManagedIOCP instance. Check whether you have unregistered the current thread from the ManagedIOCP instance held by this IOCPHandle .or. ManagedIOCP instance is closed.");
                    else
                        throw e;

                } //catch
            }
            else
            {
                throw new ManagedIOCPException("Invalid ManagedIOCP instance. Check whether you have unregistered the current thread from the ManagedIOCP instance held by this IOCPHandle.or. ManagedIOCP instance is closed.");
            } //if-else
        }

        /// <summary>
        /// Represents the owning thread of this handle.
        /// </summary>
        public Thread OwningThread
        {
            get
            {
                return _owningThread;
            }
        }

        /// <summary>
        /// Represents whether the owning thread is waiting for an IOCP object.
        /// </summary>
        public bool WaitingOnIOCP
        {
            get
            {
                return _waitingOnIOCP;
            }
        }

        /// <summary>
        /// Represents whether the owning thread is actively involved in some operation.
        /// </summary>
        public int Active
        {
            get
            {
                return this._active;
            }
        }

        /// <summary>
        /// Represents whether this reference is valid.
        /// </summary>
        public bool Valid
        {
            get
            {
                if (_mIOCP != null)
                    return true;
                else
                    return false;

            } //get
        }
    }//IOCPHandle

    /// <summary>
    /// Used to create poolable objects.
    /// </summary>
    public abstract class PoolableObjectFactory
    {
        /// <summary>
        /// Create a new <see cref="PoolableObject">PoolableObject</see>.
        /// </summary>
        /// <returns>A new <see cref="PoolableObject">PoolableObject</see>.</returns>
        public abstract PoolableObject CreatePoolableObject();
    }

    /// <summary>
    /// Objects of this class/sub-class are managed by <see cref="ObjectPool">ObjectPool</see>.
    /// </summary>
    public class PoolableObject
    {
        /// <summary>
        /// Link to the next object while pooled; null for an object outside the pool.
        /// </summary>
        internal PoolableObject LinkedObject;

        /// <summary>
        /// Creates a new <see cref="PoolableObject">PoolableObject</see> and calls
        /// <see cref="Initialize">Initialize</see> on it.
        /// </summary>
        public PoolableObject()
        {
            // Initialize is virtual, so a derived override runs here before the derived
            // constructor's body.
            this.Initialize();
        }

        /// <summary>
        /// The method gets called by the <see cref="ObjectPool">ObjectPool</see> when
        /// an <see cref="PoolableObject">PoolableObject</see> has been dequeued from the pool.
        /// </summary>
        public virtual void Initialize()
        {
            LinkedObject = null;
        }

        /// <summary>
        /// The method gets called by the <see cref="ObjectPool">ObjectPool</see> when
        /// an <see cref="PoolableObject">PoolableObject</see> is enqueued into the pool.
        /// </summary>
        public virtual void UnInitialize()
        {
            LinkedObject = null;
        }
    }
    /// <summary>
    /// A pool of <see cref="PoolableObject">PoolableObjects</see> implemented in lock-free manner.
    /// </summary>
    public class ObjectPool
    {
        private readonly PoolableObjectFactory objectFactory;

        /// <summary>
        /// Lock-free linked queue. headPtr always points at a sentinel, and the pooled objects
        /// follow it. tailPtr points at the last object or lags one behind it.
        /// </summary>
        private PoolableObject headPtr;

        private PoolableObject tailPtr;

        private long objectCount = 0;

        /// <summary>
        /// Initializes the instance of ObjectPool.
        /// </summary>
        /// <param name="pof">Represents the object-factory which handles the creation of PoolableObjects</param>
        public ObjectPool(PoolableObjectFactory pof)
        {
            this.objectFactory = pof;
            this.Init();
        }

        /// <summary>
        /// Adds a PoolableObject to the current instance of ObjectPool.
        /// </summary>
        /// <param name="po">Represents the PoolableObject</param>
        public void AddToPool(PoolableObject po)
        {
            // po must not already be in the pool. UnInitialize clears its link so it becomes the
            // new end of the list.
            po.UnInitialize();

            PoolableObject backPtr, frontPtr;
            while (true)
            {
                backPtr = tailPtr;
                frontPtr = backPtr.LinkedObject;

                // Acts only if tailPtr did not move between the two reads, so frontPtr belongs to
                // the current tail.
                if (backPtr == tailPtr)
                {
                    // There is no producer here,i.e.,it means
                    // that no one else has appended.

                    if (frontPtr == null)
                    {
                        // try to link new object at
                        // the end of linked list
                        if (Interlocked.CompareExchange(ref backPtr.LinkedObject, po, frontPtr) == frontPtr)
                            break; // enqueue is done; exit loop
                    }
                    else
                    {
                        // try to swing Tail to the next object
                        Interlocked.CompareExchange(ref tailPtr, frontPtr, backPtr);
                    }
                } //if
            } // while

            // May fail harmlessly when another thread has already advanced tailPtr past po.
            Interlocked.CompareExchange(ref tailPtr, po, backPtr);

            Interlocked.Increment(ref objectCount);
        }

        /// <summary>
        /// Returns a PoolableObject from the current instance of ObjectPool.
        /// If the pool is empty then a new PoolableObject is created by the
        /// user-provided PoolableObjectFactory implementation.
        /// </summary>
        /// <returns>A PoolableObject</returns>
        public PoolableObject GetObject()
        {
            bool queueEmpty = false;
            PoolableObject backPtr, frontPtr, next;

            while (true)
            {
                // Reads head, tail and next, then rechecks headPtr so all three come from one
                // consistent state.
                frontPtr = headPtr;
                backPtr = tailPtr; // These are accessed again here
                next = frontPtr.LinkedObject; // to get a consistent snapshot

                // Are headPtr, tailPtr, and frontPtr consistent? 
                if (frontPtr == headPtr)
                {
                    // Is queue empty or tail lagging?
                    if (frontPtr == backPtr)
                    {
                        // Is queue empty?
                        if (next == null)
                        {
                            // Queue is empty; couldn't dequeue
                            queueEmpty = true;
                            break;
                        }
                        else
                        {
                            // tail is lagging, update it
                            Interlocked.CompareExchange(ref tailPtr, next, backPtr);
                        }
                    }
                    else // No need to deal with tail
                    {
                        // The old sentinel is the object handed out, and next becomes the new
                        // sentinel. So the first object returned is the one Init created, and the
                        // last object added stays behind as sentinel until another is added. With
                        // N objects added, N can still be taken.
                        if (Interlocked.CompareExchange(ref headPtr, next, frontPtr) == frontPtr)
                            break; // dequeue successful
                    }
                }
            } // while

            // An empty pool is not an error: a fresh object from the factory is returned and Count
            // stays unchanged.
            if (queueEmpty)
                frontPtr = objectFactory.CreatePoolableObject();
            else
            {
                Interlocked.Decrement(ref objectCount);
                // Initialize clears the link that still points at the new sentinel.
                frontPtr.Initialize();
            }

            return frontPtr;
        }

        /// <summary>
        /// Clears all the object from pool and resets the housekeeping parameters.
        /// </summary>
        public void Clear()
        {
            // Previously pooled objects are dropped without UnInitialize, and the factory makes a
            // new sentinel.
            this.objectCount = 0;
            this.Init();
        }

        /// <summary>
        /// The number of PoolableObject currently under this instance of ObjectPool.
        /// If the current number of objects in the pool is N then the objectCount i.e.,
        /// this very property returns N.
        /// </summary>
        public long Count
        {
            get
            {
                // Excludes the sentinel: after Init and two AddToPool calls the list holds three
                // objects and Count is 2.
                return this.objectCount;
            }
        }

        private void Init()
        {
            this.headPtr = this.tailPtr = this.objectFactory.CreatePoolableObject();
        }

    } //ObjectPool
}
