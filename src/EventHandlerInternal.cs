/*
 * Lazily builds one event table in unmanaged memory whose slots point at Module1's On* methods,
 * and hands the same pointer to every caller. All 16 PFEvents slots are set, so the engine finds
 * no empty one. Nothing here frees the table, so the pointer stays usable after pf_init has stored
 * it.
 */
using System.Runtime.InteropServices;
using nfapi;
using ProtocolFilters;

/// <summary>
/// The native event handler that the library hands to the engine. Its first field is the engine's
/// PFEvents table, whose slots are Module1's On* thunks, so the engine's table pointer is also the
/// @this the thunks receive.
/// </summary>
internal unsafe struct EventHandlerInternal
{
    /// <summary>
    /// This must stay the first and only instance field. The engine passes the table's address, and
    /// the thunks read that same address as this struct.
    /// </summary>
    public PFEvents events;

    /// <summary>
    /// Shared by all callers of get, and set only once the table is complete.
    /// </summary>
    private static EventHandlerInternal* s_instance;

    /// <summary>
    /// Builds the one instance in unmanaged memory on first use.
    /// </summary>
    internal static EventHandlerInternal* get()
    {
        if (s_instance == null)
        {
            // AllocHGlobal memory is not zeroed, so every slot below must be written before the
            // pointer is published. The struct holds nothing but the table.
            EventHandlerInternal* h = (EventHandlerInternal*)Marshal.AllocHGlobal(sizeof(EventHandlerInternal));
            // Each slot's signature names EventHandlerInternal* where the engine passes PFEvents*.
            // The two addresses are equal because the table sits at offset 0.
            h->events.threadStart = (delegate*<EventHandlerInternal*, void>)&Module1.OnThreadStart;
            h->events.threadEnd = (delegate*<EventHandlerInternal*, void>)&Module1.OnThreadEnd;
            h->events.tcpConnectRequest = (delegate*<EventHandlerInternal*, ulong, _NF_TCP_CONN_INFO*, void>)&Module1.OnTcpConnectRequest;
            h->events.tcpConnected = (delegate*<EventHandlerInternal*, ulong, _NF_TCP_CONN_INFO*, void>)&Module1.OnTcpConnected;
            h->events.tcpClosed = (delegate*<EventHandlerInternal*, ulong, _NF_TCP_CONN_INFO*, void>)&Module1.OnTcpClosed;
            h->events.udpCreated = (delegate*<EventHandlerInternal*, ulong, _NF_UDP_CONN_INFO*, void>)&Module1.OnUdpCreated;
            h->events.udpConnectRequest = (delegate*<EventHandlerInternal*, ulong, _NF_UDP_CONN_REQUEST*, void>)&Module1.OnUdpConnectRequest;
            h->events.udpClosed = (delegate*<EventHandlerInternal*, ulong, _NF_UDP_CONN_INFO*, void>)&Module1.OnUdpClosed;
            h->events.dataAvailable = (delegate*<EventHandlerInternal*, ulong, PFObject*, void>)&Module1.OnDataAvailable;
            h->events.dataPartAvailable = (delegate*<EventHandlerInternal*, ulong, PFObject*, _PF_DATA_PART_CHECK_RESULT>)&Module1.OnDataPartAvailable;
            h->events.tcpPostSend = (delegate*<EventHandlerInternal*, ulong, sbyte*, int, _NF_STATUS>)&Module1.OnTcpPostSend;
            h->events.tcpPostReceive = (delegate*<EventHandlerInternal*, ulong, sbyte*, int, _NF_STATUS>)&Module1.OnTcpPostReceive;
            h->events.tcpSetConnectionState = (delegate*<EventHandlerInternal*, ulong, int, _NF_STATUS>)&Module1.OnTcpSetConnectionState;
            h->events.udpPostSend = (delegate*<EventHandlerInternal*, ulong, byte*, sbyte*, int, _NF_STATUS>)&Module1.OnUdpPostSend;
            h->events.udpPostReceive = (delegate*<EventHandlerInternal*, ulong, byte*, sbyte*, int, _NF_STATUS>)&Module1.OnUdpPostReceive;
            h->events.udpSetConnectionState = (delegate*<EventHandlerInternal*, ulong, int, _NF_STATUS>)&Module1.OnUdpSetConnectionState;
            s_instance = h;
        }
        return s_instance;
    }
}
