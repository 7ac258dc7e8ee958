/*
 * Installs UpperCaseFilter as the library's event handler, takes the engine's driver-facing table
 * and calls its slots the way the driver would, then frees the library. pf_init must come first,
 * because the engine forwards each driver event into the table it was given. Connection 1 goes to
 * port 80 and gets a raw filter, so its outgoing text can come back upper-cased through
 * dataAvailable. Connection 2 goes to port 443, gets no filter and passes as sent.
 */
using System;
using System.Text;
using nfapinet;
using pfapinet;

/// <summary>
/// Filters the outgoing data of connections to port 80 and sends its text on in upper case.
/// </summary>
class UpperCaseFilter : PFEventsDefault
{
    public override void tcpConnected(UInt64 id, NF_TCP_CONN_INFO pConnInfo)
    {
        // The port sits big-endian in bytes 2 and 3 of the socket address. Port 80 is stored as 0,
        // 80 and gives 0*256+80 = 80, so a filter is added. Port 443 is stored as 1, 187 and gives
        // 443, so none is added.
        if (pConnInfo.remoteAddress[2] * 256 + pConnInfo.remoteAddress[3] == 80)
            PFAPI.pf_addFilter(id, PF_FilterType.FT_RAW, PF_FilterFlags.FF_DEFAULT, PF_OpTarget.OT_LAST, PF_FilterType.FT_NONE);
    }

    public override unsafe void dataAvailable(UInt64 id, PFObject pObject)
    {
        // Other objects, such as incoming data, are posted unchanged so they are not held back.
        if (pObject.getType() != PF_ObjectType.OT_RAW_OUTGOING)
        {
            PFAPI.pf_postObject(id, pObject);
            return;
        }

        PFStream stream = pObject.getStream(0);
        byte[] data = new byte[stream.size()];
        stream.seek(0, 0);
        fixed (byte* p = data)
            stream.read(p, (uint)data.Length);
        // Upper-cases the text through a UTF-8 round trip. The lengths below come from the new
        // array, because upper-casing can change the byte count.
        data = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(data).ToUpperInvariant());

        // Only this one-stream replacement is posted, not the original object, and the using block
        // disposes it afterwards.
        using (PFObject changed = PFObject.create(PF_ObjectType.OT_RAW_OUTGOING, 1))
        {
            fixed (byte* p = data)
                changed.getStream(0).write(p, (uint)data.Length);
            PFAPI.pf_postObject(id, changed);
        }
    }
}

/// <summary>
/// Plays the driver: a filtered TCP connection, one without filters and a UDP endpoint. What
/// reaches the driver is printed by it.
/// </summary>
static unsafe class Program
{
    static nfapi.NF_EventHandler* driver;

    /// <summary>
    /// Runs one connection in the order a driver reports it. tcpConnected must come before tcpSend,
    /// because the engine starts tracking the connection there and the filter is added there.
    /// </summary>
    static void tcp(UInt64 id, int port, string text)
    {
        nfapi._NF_TCP_CONN_INFO info = new nfapi._NF_TCP_CONN_INFO();
        info.ip_family = 2;
        info.remoteAddress[0] = 2;
        info.remoteAddress[2] = (byte)(port >> 8);
        info.remoteAddress[3] = (byte)port;
        byte[] data = Encoding.UTF8.GetBytes(text);
        ((delegate*<nfapi.NF_EventHandler*, UInt64, nfapi._NF_TCP_CONN_INFO*, void>)driver->tcpConnectRequest)(driver, id, &info);
        ((delegate*<nfapi.NF_EventHandler*, UInt64, nfapi._NF_TCP_CONN_INFO*, void>)driver->tcpConnected)(driver, id, &info);
        fixed (byte* p = data)
            ((delegate*<nfapi.NF_EventHandler*, UInt64, sbyte*, int, void>)driver->tcpSend)(driver, id, (sbyte*)p, data.Length);
        ((delegate*<nfapi.NF_EventHandler*, UInt64, nfapi._NF_TCP_CONN_INFO*, void>)driver->tcpClosed)(driver, id, &info);
    }

    static void Main(string[] args)
    {
        string text = args.Length > 0 ? string.Join(" ", args) : "Hello, filter";
        PFAPI.pf_init(new UpperCaseFilter());
        driver = ((NF_EventHandlerProxy)PFAPI.pf_getNFEventHandler()).m_pHandler;

        tcp(1, 80, text);
        tcp(2, 443, text);

        nfapi._NF_UDP_CONN_INFO info = new nfapi._NF_UDP_CONN_INFO();
        byte[] remoteAddress = { 2, 0, 0, 53, 127, 0, 0, 1 };
        byte[] datagram = Encoding.UTF8.GetBytes("datagram");
        ((delegate*<nfapi.NF_EventHandler*, UInt64, nfapi._NF_UDP_CONN_INFO*, void>)driver->udpCreated)(driver, 3, &info);
        // The driver passes a full 28-byte address, so the first 8 bytes are copied in and the
        // rest stay zero.
        fixed (byte* a = new byte[NFAPI.NF_MAX_ADDRESS_LENGTH])
        fixed (byte* p = datagram)
        {
            for (int i = 0; i < remoteAddress.Length; i++)
                a[i] = remoteAddress[i];
            ((delegate*<nfapi.NF_EventHandler*, UInt64, byte*, sbyte*, int, void>)driver->udpSend)(driver, 3, a, (sbyte*)p, datagram.Length);
        }
        ((delegate*<nfapi.NF_EventHandler*, UInt64, nfapi._NF_UDP_CONN_INFO*, void>)driver->udpClosed)(driver, 3, &info);

        PFAPI.pf_free();
    }
}
