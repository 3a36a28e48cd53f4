/*
 * Defines the shared data types for discovering and displaying networked modules reached through
 * Pcap.Net capture devices. Module holds one unit's addressing, identity and protocol state;
 * VisualModule places a Module on a tab page and ties it to the Device it was found through. Each
 * Device keeps its topology as a SafeList of VisualModules, and each Module keeps its buddies the
 * same way. UdpRequest pairs an operation code and transaction id with a ConcurrentQueue of
 * received packets and an AutoResetEvent used to signal a waiting thread. SafeList guards every
 * operation with one private lock and holds that lock for the whole of an enumeration, through
 * SafeEnumerator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net.NetworkInformation;

using System.IO.Ports;

using PcapDotNet.Core;
using PcapDotNet.Packets;

using System.Collections.Concurrent;
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows.Forms;

namespace ConveyMaintenance
{
    /// <summary>
    /// Operation codes carried in the UDP packets; the explicit int base allows direct casts to and
    /// from the numeric codes.
    /// </summary>
    public enum UDP_oper : int
    {
        PACKET_PING_ALL_REQUEST     = 0x10,
        PACKET_PING_RESPONSE        = 0x1F,
        PACKET_SET_IP_SERIAL        = 0x20,
        PACKET_SET_RESPONSE         = 0x21,
        PACKET_GET_TOPOLOGY         = 0x60,
        PACKET_GET_TOPOLOGY_RESP    = 0x61,
    }
    public enum UdpOperPort
    {
        Discovering = 30130,
        ChangeIP    = 30201,
        SetFirstLast = 30450,
        GetTopology  = 30570,
        Reset =30801,
        
    }
    /// <summary>
    /// Implicit values run from 0 at Product_id to 8 at OPERATING_TIME; from there the explicit
    /// values 10, 12, 14, 16 and 18 leave one unused index after each member.
    /// </summary>
    public enum Register10000 : int
    {
        Product_id,
        RollerType_CustID,
        DiamCode_MotorType,
        Interlock_SpeedCode,
        YearMonth,
        Tube_Shaft,
        MtrLen,
        Assembled_day,
        OPERATING_TIME,
        TIME_CURR_LIMIT = 10,
        TIME_OVER_90 = 12,
        ON_OFF_CYCLES = 14,
        OVERVOLTAGE_COUNT = 16,
        UNDERVOLTAGE_COUNT = 18,

    }
    public enum StateTopology : int
    {
        ST_READNG,
        ST_READNG_ERR,
        ST_DONE
    }
    /// <summary>
    /// Mutable record for one discovered unit; fields are public and shared between threads with no
    /// locking of their own.
    /// </summary>
    public class Module
    {
        public bool bRequestUpdate = true;
        public int iWaitTime = 500;
        
        public string csIP = "192.168.116.20";
        public string csMask = "";
        public string csGateway = "";

        public uint dwSerNo = 0xCCCCCCCC;
        public byte[] pbIDBuf = new byte[64];
        public uint dwIP = 0xcccccccc;
        public int[] wConfIDs = new int[512];
        public int[] wConfFGRs = new int[51];
        public short wRevNo;
        public string sSourceMAC = "01:01:01:01:01:01";
        public string sDestinationMAC = "02:02:02:02:02:02";
        public string sDestinationIP = "192.168.100.148";
        

        public int indexInList = -1;
        public string articleType = "";

        /// <summary>
        /// SafeList, so other threads can add or enumerate neighbours concurrently; enumerating
        /// holds the list's lock until the loop ends.
        /// </summary>
        public SafeList<Module> buddies = new SafeList<Module>();

        ///                supplementary info
        
        public Form1.OPERATIONS state;          //svrs robot state
        public byte[] DataReceived;                //last rs packet
        public byte flagExpected;
        public Packet pSend;                        //packet to be sent to this module

        public uint SequenceNumber, AcknowledgmentNumber;
        

        public uint dwMask, dwSubnet;
        public Form1.DiscoverPingData disPingData;    //discovering in progress related data

        public byte packetFlags;
        public int    iOrder;

        public bool bLinked_To_PC_switch = false;

        /// <summary>
        /// Sets only serial, IP and revision; every other field keeps its initializer above, so
        /// dwIP and dwSerNo are overwritten here while csIP keeps its preset string.
        /// </summary>
        public Module(uint dwSerNo, uint dwIP, short wRevNo)
        {
            this.dwSerNo = dwSerNo;
            this.dwIP = dwIP;
            this.wRevNo = wRevNo;
        }
        public Module() { }


    }
    /// <summary>
    /// Screen placement of one Module: rect is the area it occupies on parent, and wRow and wColumn
    /// its grid position.
    /// </summary>
    public class VisualModule
    {
        public System.Windows.Forms.TabPage parent;
        public System.Drawing.Rectangle rect;
        public Module node;

        public Device interfaceNet;
        
        public ushort wRow   , wColumn;

        public bool bDirection = false;
        public bool bLinked_To_PC_switch = false;
        public ReadStruct readStruct;
        public bool bLinked_With_Dots = false;

        public bool bDrawn = false;
        public bool bInvalidate = true;

        public VisualModule parentVModule = null;


        public VisualModule(Device interfaceNet, Module node, System.Windows.Forms.TabPage parent = null)
        {
            this.node = node;
            this.interfaceNet = interfaceNet;
            this.bDirection = false;
            this.bLinked_To_PC_switch = false;
            this.parentVModule = null;
            this.wRow = 0;
            this.wColumn = 0;
            this.parent = parent;
        }

        /// <summary>
        /// Leaves node, interfaceNet and parent null, so Invalidate returns at once for such an
        /// instance.
        /// </summary>
        public VisualModule()
        {
            System.Console.WriteLine(" !?! ASSERT - using default VisualModule() constructor !?!");
        }



        /// <summary>
        /// Does nothing when the module is not attached to a tab page.
        /// </summary>
        public void Invalidate()
        {
            if (this.parent == null)
            {
                return;
            }
            // The false argument redraws the tab page's container without invalidating its child
            // controls; the second call then marks only this module's rectangle on the tab page
            // for repainting.
            this.parent.Parent.Invalidate(false);
            this.parent.Invalidate(this.rect); 
        }
    }
    public struct SimpleModuleData
    {
        uint serial;
        uint ipaddr;
    }
    /// <summary>
    /// One capture adapter: pd is the Pcap.Net device, ni the matching NetworkInterface, and
    /// topology the modules found through it.
    /// </summary>
    public class Device
    {
        /// <summary>
        /// Set to true to ask a receive loop to stop; bReceiveThreadAlive reports whether such a
        /// loop is running.
        /// </summary>
        public bool bStopReceiving = false;
        public bool bReceiveThreadAlive;

        public NetworkInterface ni;
        public PacketDevice     pd;
         
        public string SourceMAC             =   "";
        public string ip                    =   "";
        public string broadcastAdr          =   "";
        public string lastExceptionDesc     =   "";

        public SafeList<VisualModule> topology = new SafeList<VisualModule>();

        public  Device(PacketDevice pd)
        {
            this.pd                 = pd;
            this.bStopReceiving     = false;
        }
    }

    /// <summary>
    /// Tracks one outgoing request while its answers are collected: replies go into read_queue and
    /// ready signals a waiting thread.
    /// </summary>
    public class UdpRequest
    {
        public UDP_oper oper;
        public uint dwTransID;
        public ushort wDestPort = 55555;
        public ushort wSourcePort;
        /// <summary>
        /// Created unsignaled; each Set releases exactly one waiting thread, after which the event
        /// resets itself.
        /// </summary>
        public AutoResetEvent ready;
        public bool bWaitForMultipleAnswers = true;
        /// <summary>
        /// Values come from Environment.TickCount, in milliseconds; iTickRequest is set in the
        /// constructor, so elapsed time is a difference such as iTickLastReceived minus
        /// iTickRequest.
        /// </summary>
        public int iTickRequest, iTickSent, iTickFirstReceived, iTickLastReceived;
        /// <summary>
        /// Each entry keeps a received packet together with the device it came in on, so a request
        /// sent on several adapters can tell its answers apart.
        /// </summary>
        public ConcurrentQueue<Packet_Trough_Device> read_queue;
        
        public UdpRequest(uint dwTransID, UDP_oper oper, bool bMultipleAnswers = true)
        {
            this.dwTransID = dwTransID;
            this.oper = oper;
            read_queue = new ConcurrentQueue<Packet_Trough_Device>();
            this.bWaitForMultipleAnswers = bMultipleAnswers;
            iTickRequest = Environment.TickCount;
            ready = new AutoResetEvent(false);
        }
    }

    public class Packet_Trough_Device
    {
        public Packet p;
        public Device d;
        
        public Packet_Trough_Device(Packet p, Device d)
        {
            this.p = p;
            this.d = d;
        }
    }


    /// <summary>
    /// Wraps a List&lt;T&gt; so that each call is atomic under one private lock; a sequence of
    /// calls, such as Count followed by the indexer, is not atomic as a whole.
    /// </summary>
    public class SafeList<T> : IList<T>
    {
        private readonly List<T> _inner;
        private readonly object _lock = new object();

        public SafeList()
        {
            _inner = new List<T>();
        }

        public int Count
        {
            get { lock (_lock) return _inner.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public T this[int index]
        {
            get
            {
                lock (_lock)
                    return _inner[index];
            }
            set
            {
                lock (_lock)
                    _inner[index] = value;
            }
        }

        /// <summary>
        /// The returned enumerator takes the lock again in its constructor and keeps it after this
        /// method returns, so the list stays locked until the enumerator is disposed.
        /// </summary>
        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            lock (_lock)
                return new SafeEnumerator<T>(_inner.GetEnumerator(), _lock);
        }

        public void Add(T item)
        {
            lock (_lock)
                _inner.Add(item);
        }

        public void Clear()
        {
            lock (_lock)
                _inner.Clear();
        }

        public bool Contains(T item)
        {
            lock (_lock)
                return _inner.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            lock (_lock)
                _inner.CopyTo(array, arrayIndex);
        }

        public bool Remove(T item)
        {
            lock (_lock)
                return _inner.Remove(item);
        }

        /// <summary>
        /// Used by foreach on a SafeList variable; like the generic version it keeps the lock until
        /// Dispose. Adding or removing items inside the loop is let through by the reentrant lock,
        /// but the List enumerator then throws InvalidOperationException.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            lock (_lock)
                return new SafeEnumerator<T>(_inner.GetEnumerator(), _lock);
        }


        public int IndexOf(T item)
        {
            lock (_lock)
                return _inner.IndexOf(item);
        }

        public void Insert(int index, T item)
        {
            lock (_lock)
                _inner.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            lock (_lock)
                _inner.RemoveAt(index);
        }

        //extensions
        public ReadOnlyCollection<T> AsReadOnly()
        {
            // Wraps this SafeList itself rather than a snapshot, so the read-only view shows later
            // changes, and each read through it takes the lock again.
            lock (_lock)
                return new ReadOnlyCollection<T>(this);
        }
        /// <summary>
        /// Skips null items; the action runs while the lock is held, so a slow action blocks every
        /// other user of the list.
        /// </summary>
        public void ForEach(Action<T> action)
        {
            lock (_lock)
                foreach (var item in _inner)
                    if (item != null)
                        action(item);
        }
        /// <summary>
        /// Unlike ForEach and Exists, null items are passed to match, which must accept them.
        /// </summary>
        public T Find(Predicate<T> match)
        {
            lock (_lock)
                return _inner.Find(match);
        }
        /// <summary>
        /// Returns false for an empty list or one that holds only nulls.
        /// </summary>
        public bool Exists(Predicate<T> match)
        {
            lock (_lock)
                foreach (var item in _inner)
                    if (item != null && match(item))
                        return true;
            return false;
        }
    }

    /// <summary>
    /// Holds its list's lock from construction to Dispose, so the list cannot change during the
    /// loop.
    /// </summary>
    public class SafeEnumerator<T> : IEnumerator<T>
    {
        private readonly IEnumerator<T> _inner;
        private readonly object _lock;

        public SafeEnumerator(IEnumerator<T> inner, object @lock)
        {
            _inner = inner;
            _lock = @lock;
            // Monitor is reentrant, so this succeeds even though GetEnumerator already holds the
            // lock, and each Enter must be matched by one Exit.
            Monitor.Enter(_lock);
        }

        public T Current
        {
            get { return _inner.Current; }
        }

        object System.Collections.IEnumerator.Current
        {
            get { return Current; }
        }

        /// <summary>
        /// Must be called on the thread that created the enumerator, because Monitor.Exit throws
        /// SynchronizationLockException on a thread that does not own the lock.
        /// </summary>
        public void Dispose()
        {
            Monitor.Exit(_lock);
        }

        public bool MoveNext()
        {
            return _inner.MoveNext();
        }

        public void Reset()
        {
            _inner.Reset();
        }
    }
}
