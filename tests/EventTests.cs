/*
 * Drives the engine from both ends. It calls entries of the native handler table that the engine
 * hands out, as the driver would. It then watches two things: a recording Handler, and the lines
 * the engine writes to the console, such as "nf_tcpPostSend 1 out", which each fact captures in a
 * StringWriter. A fact first registers connections through tcpConnected or the connect helper,
 * then sends data or posts objects, and finally compares the recorded events and lines with an
 * exact expected list. The constructor initialises the engine and Dispose frees it, and xUnit
 * makes a fresh instance per fact, so every fact gets its own engine and output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using nfapinet;
using pfapinet;
using Xunit;

/// <summary>
/// Plays the driver: calls the engine's driver-facing table the way the driver does.
/// </summary>
public unsafe class EventTests : IDisposable
{
    /// <summary>
    /// Written into filteringFlag by the handler's connect-request callbacks; the first fact checks
    /// that this value comes back in the caller's native struct.
    /// </summary>
    const uint Refused = 2;

    /// <summary>
    /// Records each callback as one text line in events, so order and converted field values can be
    /// compared as strings. filter adds a raw filter as each TCP connection is reported connected,
    /// onData reacts to whole objects, and results answers successive dataPartAvailable calls.
    /// </summary>
    class Handler : PFEventsDefault
    {
        public List<string> events = new List<string>();
        /// <summary>
        /// One result is consumed per dataPartAvailable call; once the queue is empty the base
        /// class answer is used.
        /// </summary>
        public Queue<PF_DATA_PART_CHECK_RESULT> results = new Queue<PF_DATA_PART_CHECK_RESULT>();
        public PF_FilterFlags? filter;
        public Action<UInt64, PFObject> onData;

        public override void threadStart() { events.Add("threadStart"); }
        public override void threadEnd() { events.Add("threadEnd"); }

        public override void tcpConnectRequest(UInt64 id, NF_TCP_CONN_INFO i)
        {
            // Only byte 4 of the address is printed, which is enough to show that the address
            // bytes were copied across from the native struct.
            events.Add("tcpConnectRequest " + id + " " + i.processId + " " + i.direction + " " + i.ip_family + " " + i.remoteAddress[4]);
            i.filteringFlag = Refused;
        }

        public override void tcpConnected(UInt64 id, NF_TCP_CONN_INFO i)
        {
            events.Add("tcpConnected " + id + " " + i.localAddress[4]);
            // Read at connect time, so changing filter affects only connections made afterwards.
            if (filter != null)
                PFAPI.pf_addFilter(id, PF_FilterType.FT_RAW, filter.Value, PF_OpTarget.OT_LAST, PF_FilterType.FT_NONE);
        }

        public override void tcpClosed(UInt64 id, NF_TCP_CONN_INFO i) { events.Add("tcpClosed " + id); }
        public override void udpCreated(UInt64 id, NF_UDP_CONN_INFO i) { events.Add("udpCreated " + id + " " + i.processId + " " + i.localAddress[4]); }

        public override void udpConnectRequest(UInt64 id, NF_UDP_CONN_REQUEST r)
        {
            events.Add("udpConnectRequest " + id + " " + r.remoteAddress[4]);
            r.filteringFlag = Refused;
        }

        public override void udpClosed(UInt64 id, NF_UDP_CONN_INFO i) { events.Add("udpClosed " + id); }

        public override void dataAvailable(UInt64 id, PFObject o)
        {
            // text shows only stream 0 of the object.
            events.Add("dataAvailable " + o.getType() + " " + o.isReadOnly() + " " + text(o));
            if (onData != null)
                onData(id, o);
        }

        public override PF_DATA_PART_CHECK_RESULT dataPartAvailable(UInt64 id, PFObject o)
        {
            events.Add("dataPartAvailable " + text(o));
            return results.Count > 0 ? results.Dequeue() : base.dataPartAvailable(id, o);
        }
    }

    /// <summary>
    /// A PFObject that PFObject.create did not make, with do-nothing members; pf_postObject rejects
    /// it with InvalidCastException.
    /// </summary>
    class ForeignObject : PFObject
    {
        public override PF_ObjectType getType() { return PF_ObjectType.OT_RAW_OUTGOING; }
        public override void setType(PF_ObjectType type) { }
        public override bool isReadOnly() { return false; }
        public override void setReadOnly(bool value) { }
        public override int getStreamCount() { return 0; }
        public override PFStream getStream(int index) { return null; }
        public override void clear() { }
        public override PFObject clone() { return this; }
        public override void free() { }
    }

    static string text(PFObject o)
    {
        PFStream s = o.getStream(0);
        // Rewinds first, because after writing the position sits at the end and read returns bytes
        // from the current position.
        s.seek(0, 0);
        return ObjectTests.read(s, (uint)s.size());
    }

    static PFObject make(PF_ObjectType type, params string[] parts)
    {
        // Makes one stream per part, in order; a two-part HTTP request is later sent as the plain
        // concatenation of its parts.
        PFObject o = PFObject.create(type, parts.Length);
        for (int i = 0; i < parts.Length; i++)
            ObjectTests.write(o.getStream(i), parts[i]);
        return o;
    }

    readonly Handler handler = new Handler();
    readonly StringWriter wire = new StringWriter();
    readonly TextWriter console = Console.Out;
    /// <summary>
    /// Points at the native handler table from pf_getNFEventHandler; the tests call its
    /// function-pointer fields directly, passing the table itself as the first argument.
    /// </summary>
    readonly nfapi.NF_EventHandler* driver;

    public EventTests()
    {
        // pf_init must succeed before the table pointer is read, and the console is redirected
        // last, so output from init does not land in wire.
        Assert.True(PFAPI.pf_init(handler));
        driver = ((NF_EventHandlerProxy)PFAPI.pf_getNFEventHandler()).m_pHandler;
        Console.SetOut(wire);
    }

    public void Dispose()
    {
        // Restores the console before freeing the engine, so anything pf_free prints goes to the
        // real console.
        Console.SetOut(console);
        PFAPI.pf_free();
    }

    string[] lines()
    {
        // Empty entries are dropped, so a fact with no engine output gets an empty array.
        return wire.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
    }

    void connect(UInt64 id)
    {
        // A zeroed info struct is enough here, since connect only needs the engine to register the
        // id.
        nfapi._NF_TCP_CONN_INFO info = new nfapi._NF_TCP_CONN_INFO();
        ((delegate*<nfapi.NF_EventHandler*, UInt64, nfapi._NF_TCP_CONN_INFO*, void>)driver->tcpConnected)(driver, id, &info);
    }

    void send(UInt64 id, string data, bool outgoing = true)
    {
        // ASCII gives one byte per character, so the length passed equals the string length;
        // outgoing picks tcpSend, otherwise tcpReceive.
        byte[] b = Encoding.ASCII.GetBytes(data);
        fixed (byte* p = b)
            ((delegate*<nfapi.NF_EventHandler*, UInt64, sbyte*, int, void>)(outgoing ? driver->tcpSend : driver->tcpReceive))(driver, id, (sbyte*)p, b.Length);
    }

    void udp(UInt64 id, string data, bool outgoing)
    {
        // The UDP fact expects these bytes printed in hex and dash-separated:
        // 02-00-00-00-7F-00-00-01, then -00 for each remaining byte up to NF_MAX_ADDRESS_LENGTH.
        byte[] address = new byte[NFAPI.NF_MAX_ADDRESS_LENGTH];
        address[0] = 2;
        address[4] = 127;
        address[7] = 1;
        byte[] b = Encoding.ASCII.GetBytes(data);
        fixed (byte* a = address)
        fixed (byte* p = b)
            ((delegate*<nfapi.NF_EventHandler*, UInt64, byte*, sbyte*, int, void>)(outgoing ? driver->udpSend : driver->udpReceive))(driver, id, a, (sbyte*)p, b.Length);
    }

    [Fact]
    public void EventsReachTheHandlerConvertedAndRefusalsGoBack()
    {
        // Asking for the handler table a second time returns the same pointer.
        Assert.True(driver == ((NF_EventHandlerProxy)PFAPI.pf_getNFEventHandler()).m_pHandler);
        nfapi._NF_TCP_CONN_INFO tcp = new nfapi._NF_TCP_CONN_INFO();
        tcp.processId = 42;
        tcp.direction = 1;
        tcp.ip_family = 2;
        tcp.localAddress[4] = 10;
        tcp.remoteAddress[4] = 127;
        nfapi._NF_UDP_CONN_INFO udpInfo = new nfapi._NF_UDP_CONN_INFO();
        udpInfo.processId = 7;
        udpInfo.localAddress[4] = 11;
        nfapi._NF_UDP_CONN_REQUEST udpReq = new nfapi._NF_UDP_CONN_REQUEST();
        udpReq.remoteAddress[4] = 8;

        ((delegate*<nfapi.NF_EventHandler*, void>)driver->threadStart)(driver);
        ((delegate*<nfapi.NF_EventHandler*, UInt64, nfapi._NF_TCP_CONN_INFO*, void>)driver->tcpConnectRequest)(driver, 1, &tcp);
        ((delegate*<nfapi.NF_EventHandler*, UInt64, nfapi._NF_TCP_CONN_INFO*, void>)driver->tcpConnected)(driver, 1, &tcp);
        ((delegate*<nfapi.NF_EventHandler*, UInt64, nfapi._NF_TCP_CONN_INFO*, void>)driver->tcpClosed)(driver, 1, &tcp);
        ((delegate*<nfapi.NF_EventHandler*, UInt64, nfapi._NF_UDP_CONN_INFO*, void>)driver->udpCreated)(driver, 2, &udpInfo);
        ((delegate*<nfapi.NF_EventHandler*, UInt64, nfapi._NF_UDP_CONN_REQUEST*, void>)driver->udpConnectRequest)(driver, 2, &udpReq);
        ((delegate*<nfapi.NF_EventHandler*, UInt64, nfapi._NF_UDP_CONN_INFO*, void>)driver->udpClosed)(driver, 2, &udpInfo);
        ((delegate*<nfapi.NF_EventHandler*, void>)driver->threadEnd)(driver);

        Assert.Equal(new[] { "threadStart", "tcpConnectRequest 1 42 1 2 127", "tcpConnected 1 10", "tcpClosed 1",
            "udpCreated 2 7 11", "udpConnectRequest 2 8", "udpClosed 2", "threadEnd" }, handler.events);
        // The handler set the flag only on its converted copy, so seeing it here shows the engine
        // writes it back into the native struct.
        Assert.Equal(Refused, tcp.filteringFlag);
        Assert.Equal(Refused, udpReq.filteringFlag);
        // After tcpClosed, id 1 is no longer known, so adding a filter fails.
        Assert.False(PFAPI.pf_addFilter(1, PF_FilterType.FT_RAW, PF_FilterFlags.FF_DEFAULT, PF_OpTarget.OT_LAST, PF_FilterType.FT_NONE));
    }

    [Fact]
    public void FilterQueueAddsAtEachEndAndDeletesTheFirstOfAType()
    {
        // Filter calls on an id that was never connected fail and report zero filters.
        Assert.False(PFAPI.pf_addFilter(9, PF_FilterType.FT_RAW, PF_FilterFlags.FF_DEFAULT, PF_OpTarget.OT_LAST, PF_FilterType.FT_NONE));
        Assert.False(PFAPI.pf_deleteFilter(9, PF_FilterType.FT_RAW));
        Assert.Equal(0, PFAPI.pf_getFilterCount(9));

        connect(1);
        Assert.True(PFAPI.pf_addFilter(1, PF_FilterType.FT_RAW, PF_FilterFlags.FF_DONT_FILTER_OUT, PF_OpTarget.OT_NEXT, PF_FilterType.FT_NONE));
        // OT_FIRST puts this FF_DEFAULT raw filter in front, so the FT_RAW delete below removes it
        // and not the FF_DONT_FILTER_OUT one added before it.
        Assert.True(PFAPI.pf_addFilter(1, PF_FilterType.FT_RAW, PF_FilterFlags.FF_DEFAULT, PF_OpTarget.OT_FIRST, PF_FilterType.FT_NONE));
        Assert.True(PFAPI.pf_addFilter(1, PF_FilterType.FT_HTTP, PF_FilterFlags.FF_DONT_FILTER_OUT, PF_OpTarget.OT_PREV, PF_FilterType.FT_NONE));
        Assert.Equal(3, PFAPI.pf_getFilterCount(1));
        // Deleting a type that is not queued fails and leaves the count at 3.
        Assert.False(PFAPI.pf_deleteFilter(1, PF_FilterType.FT_POP3));
        Assert.True(PFAPI.pf_deleteFilter(1, PF_FilterType.FT_RAW));
        Assert.Equal(2, PFAPI.pf_getFilterCount(1));

        // Only filters that don't filter outgoing data are left, so it goes on unseen.
        send(1, "out");
        Assert.Empty(handler.events.FindAll(e => e.StartsWith("data")));
        Assert.Equal(new[] { "nf_tcpPostSend 1 out" }, lines());
    }

    [Fact]
    public void EachDataPartResultDecidesWhatGoesOn()
    {
        // Set before the connects, so ids 1 to 4 each get one FF_DEFAULT raw filter. onData posts
        // an upper-cased copy only for writable objects and leaves read-only ones for the engine
        // to pass on.
        handler.filter = PF_FilterFlags.FF_DEFAULT;
        handler.onData = (id, o) =>
        {
            if (!o.isReadOnly())
                using (PFObject changed = make(o.getType(), text(o).ToUpper()))
                    Assert.True(PFAPI.pf_postObject(id, changed));
        };
        // Each result answers one dataPartAvailable call, in order. For id 1, "ab" needs more
        // data, so "abcd" is offered next and filtered. Id 2 is filtered read-only, id 3 is
        // bypassed and id 4 is blocked. Id 5 finds the queue empty and gets the base answer.
        handler.results = new Queue<PF_DATA_PART_CHECK_RESULT>(new[] {
            PF_DATA_PART_CHECK_RESULT.DPCR_MORE_DATA_REQUIRED, PF_DATA_PART_CHECK_RESULT.DPCR_FILTER,
            PF_DATA_PART_CHECK_RESULT.DPCR_FILTER_READ_ONLY, PF_DATA_PART_CHECK_RESULT.DPCR_BYPASS,
            PF_DATA_PART_CHECK_RESULT.DPCR_BLOCK });
        for (UInt64 id = 1; id <= 4; id++)
            connect(id);

        send(1, "ab");
        send(1, "cd");
        send(2, "seen", false);
        // After "skip" is bypassed, "free" on id 3 passes on without another dataPartAvailable;
        // likewise "worse" on id 4 after the block is neither offered nor sent.
        send(3, "skip");
        send(3, "free");
        send(4, "bad");
        send(4, "worse");
        // Only connection 5, made after this change, gets a read-only filter, so its data is shown
        // to the handler but forwarded unchanged.
        handler.filter = PF_FilterFlags.FF_READ_ONLY_OUT;
        connect(5);
        send(5, "watched");

        Assert.Equal(new[] { "dataPartAvailable ab", "dataPartAvailable abcd", "dataAvailable OT_RAW_OUTGOING False abcd",
            "dataPartAvailable seen", "dataAvailable OT_RAW_INCOMING True seen", "dataPartAvailable skip", "dataPartAvailable bad",
            "dataPartAvailable watched", "dataAvailable OT_RAW_OUTGOING True watched" },
            handler.events.FindAll(e => e.StartsWith("data")));
        // The upper-cased post for id 1 sits between two nf_tcpSetConnectionState lines; ids 2, 3
        // and 5 go on as received, and id 4 sends nothing.
        Assert.Equal(new[] { "nf_tcpSetConnectionState 1 1", "nf_tcpPostSend 1 ABCD", "nf_tcpSetConnectionState 1 0",
            "nf_tcpPostReceive 2 seen", "nf_tcpPostSend 3 skip", "nf_tcpPostSend 3 free", "nf_tcpPostSend 5 watched" }, lines());
    }

    [Fact]
    public void PostedObjectsGoOnByTheirDirection()
    {
        connect(1);
        PFAPI.pf_addFilter(1, PF_FilterType.FT_HTTP, PF_FilterFlags.FF_DEFAULT, PF_OpTarget.OT_LAST, PF_FilterType.FT_NONE);
        // The request has two streams, and the expected output shows them sent joined as "GET /
        // HTTP/1.1".
        using (PFObject request = make(PF_ObjectType.OT_HTTP_REQUEST, "GET / ", "HTTP/1.1"))
        using (PFObject response = make(PF_ObjectType.OT_HTTP_RESPONSE, "HTTP/1.1 200 OK"))
        using (PFObject other = make(PF_ObjectType.OT_TCP_DISCONNECT_LOCAL, "x"))
        {
            // Requests go out through nf_tcpPostSend and responses through nf_tcpPostReceive;
            // other types and unknown ids return false and print nothing.
            Assert.True(PFAPI.pf_postObject(1, request));
            Assert.True(PFAPI.pf_postObject(1, response));
            Assert.False(PFAPI.pf_postObject(1, other));
            Assert.False(PFAPI.pf_postObject(2, request));
        }
        Assert.Throws<InvalidCastException>(() => PFAPI.pf_postObject(1, new ForeignObject()));
        Assert.Equal(new[] { "nf_tcpPostSend 1 GET / HTTP/1.1", "nf_tcpPostReceive 1 HTTP/1.1 200 OK" }, lines());
    }

    [Fact]
    public void DefaultsSwitchOffFilteringWithoutFiltersAndKeepTheUdpAddress()
    {
        // No filter is added for id 1, so each send or receive is preceded by
        // nf_tcpDisableFiltering.
        connect(1);
        send(1, "up");
        send(1, "down", false);
        udp(2, "ping", true);
        udp(2, "pong", false);
        // Calls on the handler's inherited default members also reach the engine and show up as
        // nf_ lines.
        handler.tcpSetConnectionState(1, 1);
        handler.udpSetConnectionState(2, 1);

        // Insert with a count adds "-00" once for each byte after the first 8, that is
        // NF_MAX_ADDRESS_LENGTH - 8 times.
        string address = "02-00-00-00-7F-00-00-01" + new StringBuilder().Insert(0, "-00", NFAPI.NF_MAX_ADDRESS_LENGTH - 8);
        Assert.Equal(new[] { "nf_tcpDisableFiltering 1 ", "nf_tcpPostSend 1 up", "nf_tcpDisableFiltering 1 ", "nf_tcpPostReceive 1 down",
            "nf_udpPostSend 2 " + address + " ping", "nf_udpPostReceive 2 " + address + " pong",
            "nf_tcpSetConnectionState 1 1", "nf_udpSetConnectionState 2 1" }, lines());
    }
}
