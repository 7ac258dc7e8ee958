using System;
using System.IO;
using nfapinet;

namespace pfapinet
{
    ///<summary>
    /// A class that contain string keys and values of custom HTTP headers.
    ///</summary>
    public class CustomHTTPHeaders
    {
        /// Generic header name.
        public static string HTTP_EXHDR_RESPONSE_REQUEST = "X-EXHDR-REQUEST";
        /// Generic header name. You can use it to determine host of request.
        public static string HTTP_EXHDR_RESPONSE_HOST = "X-EXHDR-REQUEST-HOST";
    }

    //global static calss for extern access to statical objects
    internal class PFAPI_EH
    {
        /// <summary>
        /// Every forwarding method below dereferences this handler without a null check, so it must
        /// be assigned before the native layer starts calling back. Otherwise each callback throws
        /// NullReferenceException.
        /// </summary>
        public static PFEvents m_pHandler;

        public static void threadStart()
        {
            // This is called on driver start for per-thread setup. threadEnd is its counterpart on
            // driver stop.
            m_pHandler.threadStart();
        }
        
        public static void threadEnd()
        {
            m_pHandler.threadEnd();
        }
        
        public static unsafe void tcpConnectRequest(UInt64 id, nfapi._NF_TCP_CONN_INFO* pConnInfo)
        {
            // The handler may refuse the connection, so its filtering flag goes back to the native
            // structure.
            NF_TCP_CONN_INFO cci = new NF_TCP_CONN_INFO();
            PFAPI.convertTcpConn(cci, pConnInfo);
            m_pHandler.tcpConnectRequest(id, cci);
            pConnInfo->filteringFlag = cci.filteringFlag;
        }

        public static unsafe void tcpConnected(UInt64 id, nfapi._NF_TCP_CONN_INFO* pConnInfo)
        {
            // A new managed connection info object is built for each event and filled from the
            // native structure before the handler sees it.
            NF_TCP_CONN_INFO cci = new NF_TCP_CONN_INFO();
            PFAPI.convertTcpConn(cci, pConnInfo);
            m_pHandler.tcpConnected(id, cci);
        }
        
        public static unsafe void tcpClosed(UInt64 id, nfapi._NF_TCP_CONN_INFO* pConnInfo)
        {
            // This is built the same way as for tcpConnected, so tcpClosed handlers receive a
            // managed object rather than the native pointer.
            NF_TCP_CONN_INFO cci = new NF_TCP_CONN_INFO();
            PFAPI.convertTcpConn(cci, pConnInfo);
            m_pHandler.tcpClosed(id, cci);
        }
        
        public static unsafe void udpCreated(UInt64 id, nfapi._NF_UDP_CONN_INFO* pConnInfo)
        {
            // A fresh NF_UDP_CONN_INFO is filled from the native structure for each event.
            NF_UDP_CONN_INFO cci = new NF_UDP_CONN_INFO();
            PFAPI.convertUdpConn(cci, pConnInfo);
            m_pHandler.udpCreated(id, cci);
        }
        
        public static unsafe void udpConnectRequest(UInt64 id, nfapi._NF_UDP_CONN_REQUEST* pConnReq)
        {
            NF_UDP_CONN_REQUEST ccr = new NF_UDP_CONN_REQUEST();
            ccr.filteringFlag = pConnReq->filteringFlag;
            ccr.processId = pConnReq->processId;
            ccr.ip_family = pConnReq->ip_family;
            ccr.localAddress = PFAPI.convertAddress(pConnReq->localAddress);
            ccr.remoteAddress = PFAPI.convertAddress(pConnReq->remoteAddress);
            m_pHandler.udpConnectRequest(id, ccr);
            pConnReq->filteringFlag = ccr.filteringFlag;
        }

        public static unsafe void udpClosed(UInt64 id, nfapi._NF_UDP_CONN_INFO* pConnInfo)
        {
            NF_UDP_CONN_INFO cci = new NF_UDP_CONN_INFO();
            PFAPI.convertUdpConn(cci, pConnInfo);
            m_pHandler.udpClosed(id, cci);
        }
        
        public static unsafe void dataAvailable(UInt64 id, ProtocolFilters.PFObject* pObject)
        {
            // The wrapper is freed right after the handler returns. A handler must not keep
            // pObject, or streams taken from it, for use after dataAvailable returns.
            PFObjectImpl obj = new PFObjectImpl(pObject);
            m_pHandler.dataAvailable(id, obj);
            // This line is reached only when the handler returns normally. Calling free() here
            // also means Dispose or the finalizer may later call free() a second time on the same
            // wrapper; free() forgets the native object, so that second call does nothing.
            obj.free();
        }
        
        public static unsafe ProtocolFilters._PF_DATA_PART_CHECK_RESULT dataPartAvailable(UInt64 id, ProtocolFilters.PFObject* pObject)
        {
            // This follows the same lifetime rule as dataAvailable: the object is valid only for
            // the duration of the handler call.
            PFObjectImpl obj = new PFObjectImpl(pObject);
            PF_DATA_PART_CHECK_RESULT res = m_pHandler.dataPartAvailable(id, obj);
            obj.free();
            // The managed result is cast by its numeric value, so PF_DATA_PART_CHECK_RESULT
            // members must keep the same numbers as the native enum.
            return (ProtocolFilters._PF_DATA_PART_CHECK_RESULT)res;
        }    
        
        public static unsafe NF_STATUS tcpPostSend(UInt64 id, sbyte* buf, int len)
        {
            // The sbyte pointer is only reinterpreted as byte*, with no copy, so the handler works
            // on the native buffer itself. Bytes of 0x80 and above read as 128 to 255 instead of
            // negative values.
            return m_pHandler.tcpPostSend(id, (byte*)buf, len);
        }    

        public static unsafe NF_STATUS tcpPostReceive(UInt64 id, sbyte* buf, int len)
        {
            return m_pHandler.tcpPostReceive(id, (byte*)buf, len);
        }    

        public static NF_STATUS tcpSetConnectionState(UInt64 id, int suspended)
        {
            // The suspended flag is passed through as an int, without conversion to bool.
            return m_pHandler.tcpSetConnectionState(id, suspended);
        }    
                
        public static unsafe NF_STATUS udpPostSend(UInt64 id, byte* remoteAddress, sbyte* buf, int len)
        {
            return m_pHandler.udpPostSend(id, PFAPI.convertAddress(remoteAddress), (byte*)buf, len);
        }

        public static unsafe NF_STATUS udpPostReceive(UInt64 id, byte* remoteAddress, sbyte* buf, int len)
        {
            return m_pHandler.udpPostReceive(id, PFAPI.convertAddress(remoteAddress), (byte*)buf, len);
        }

        public static NF_STATUS udpSetConnectionState(UInt64 id, int suspended)
        {
            return m_pHandler.udpSetConnectionState(id, suspended);
        }      

    }

    internal class PFStreamImpl : PFStream
    {
        /// <summary>
        /// This holds the native stream pointer exactly as it was given. getBaseObject returns it
        /// unchanged, for passing back to native calls.
        /// </summary>
        unsafe private ProtocolFilters.PFStream* m_pStream;
        
        unsafe public PFStreamImpl(ProtocolFilters.PFStream* pStream)
        {
            m_pStream = pStream;
        }
        
        unsafe public ProtocolFilters.PFStream* getBaseObject()
        {
            return m_pStream;
        }

        unsafe public UInt64 seek(UInt64 offset, Int32 origin)
        {
            return m_pStream->seek(offset, origin);
        }

        unsafe public UInt32 read(Byte* buffer, UInt32 size)
        {
            return m_pStream->read(buffer, size);
        }

        unsafe public UInt32 write(Byte* buffer, UInt32 size)
        {
            return m_pStream->write(buffer, size);
        }

        unsafe public UInt64 size()
        {
            return m_pStream->size();
        }

        unsafe public UInt64 copyTo(PFStream pStream)
        {
            return m_pStream->copyTo(((PFStreamImpl)pStream).getBaseObject());
        }

        unsafe public UInt64 setEndOfStream()
        {
            return m_pStream->setEndOfStream();
        }

        unsafe public void reset()
        {
            m_pStream->reset();
        }
    };

    /// Provides interface for data filtering.
    public abstract class PFObject : IDisposable
    {
        /// Gets object type.
        /// <returns>Type of the object as one of PF_ObjectType enumeration values.</returns>
        public abstract PF_ObjectType getType();

        /// Sets object type.
        /// <param name="type">Object type.</param>
        public abstract void setType(PF_ObjectType type);

        /// Tests if object is read-only.
        /// <returns>True, if the object is read-only and false otherwise.</returns>
        public abstract bool isReadOnly();

        /// Sets read-only property.
        /// <param name="value">True if the object will read-only and false if it will be read-write.</param>
        public abstract void setReadOnly(bool value);

        /// Gets number of object streams.
        /// <returns>Number of object streams.</returns>
        public abstract int getStreamCount();

        /// Gets stream at particular index for the object.
        /// <param name="index">zero-based index of object stream produced by PF_OpType operations.</param>
        /// <returns>An instance of PFStream class.</returns>
        /// <remarks>
        /// You can create streams using methods clone and PFObject constructors, but in this case they will be of PF_OBJECT_SOURCE type.
        /// </remarks>
        public abstract PFStream getStream(int index);
        
        /// Removes all streams from the object.
        public abstract void clear();

        /// <summary>
        /// Creates object's deep copy and returns pointer to new copy object.
        /// </summary>
        /// <remarks>
        /// You MUST free copied object with free() before parent object is freed.
        /// </remarks>
        /// <returns>An instance of newly created copy of object.</returns>
        public abstract PFObject clone();

        /// Destroys the current instance.
        public abstract void free();

        /// Creates new instance of PFObject class.
        /// <param name="type">Type of new object</param>
        /// <param name="nStreams">Number of streams for a new object. Call to dataPartAvailable() has this argument equal to number of global streams available at moment.</param>
        /// <returns>An instance of new PFObject class.</returns>
        static public unsafe PFObject create(PF_ObjectType type, int nStreams)
        {
            // The enum is cast by its number. The returned wrapper stands for a new native object
            // that the caller must release with free() or Dispose().
            return new PFObjectImpl(ProtocolFilters.ProtocolFilters.PFObject_create((ProtocolFilters._PF_ObjectType)type, nStreams));
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        /// Releases the current instance.
        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization stops the finalizer from running Dispose(false) and
            // reaching free() again after an explicit Dispose.
            GC.SuppressFinalize(this);
        }
    };

    internal partial class PFObjectImpl : PFObject
    {
        /// <summary>
        /// This is the native object handed to every ProtocolFilters call made through
        /// getBaseObject, for example pf_postObject.
        /// </summary>
        unsafe private ProtocolFilters.PFObject *m_pObject;

        /// <summary>
        /// This runs only for wrappers that were never disposed, and it runs on the finalizer
        /// thread. It is the last point at which free() is reached for them.
        /// </summary>
        ~PFObjectImpl()
        {
            Dispose(false);
        }
        
        unsafe public ProtocolFilters.PFObject* getBaseObject()
        {
            return m_pObject;
        }
        
        /// <summary>
        /// Both branches call free() and then the base Dispose. Only the flag passed to the base
        /// differs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The try/finally makes sure the base Dispose still runs if free() throws.
                try
                {
                    free();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    free();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

    };

    /// <summary>
    /// Provides PFAPI functionality.
    /// </summary>
    public class PFAPI
    {
        /// Initializes the library with the handler of its events. Must be called before all other API functions.
        /// <param name="pHandler">Instance of a pfapinet.PFEvents derived class.</param>
        /// <returns>True on success and false on failure.</returns>
        /// \sa pf_free()
        static public unsafe bool pf_init(PFEvents pHandler)
        {
            // The handler is assigned before the engine gets the native table, so every callback
            // finds it.
            PFAPI_EH.m_pHandler = pHandler;
            return (ProtocolFilters.ProtocolFilters.pf_init(&EventHandlerInternal.get()->events) != 0);
        }

        internal static unsafe Byte[] convertAddress(Byte* address)
        {
            Byte[] result = new Byte[NFAPI.NF_MAX_ADDRESS_LENGTH];
            for (int i = 0; i < result.Length; i++)
                result[i] = address[i];
            return result;
        }

        internal static unsafe void convertTcpConn(NF_TCP_CONN_INFO cci, nfapi._NF_TCP_CONN_INFO* pConnInfo)
        {
            cci.filteringFlag = pConnInfo->filteringFlag;
            cci.processId = pConnInfo->processId;
            cci.direction = pConnInfo->direction;
            cci.ip_family = pConnInfo->ip_family;
            cci.localAddress = convertAddress(pConnInfo->localAddress);
            cci.remoteAddress = convertAddress(pConnInfo->remoteAddress);
        }

        internal static unsafe void convertUdpConn(NF_UDP_CONN_INFO cci, nfapi._NF_UDP_CONN_INFO* pConnInfo)
        {
            cci.processId = pConnInfo->processId;
            cci.ip_family = pConnInfo->ip_family;
            cci.localAddress = convertAddress(pConnInfo->localAddress);
        }

        /// Frees NFAPI internally allocated resources. Must be called after all other API functions.
        static public void pf_free()
        {
            // This must be the last API call, since it releases resources that the other pf_
            // functions rely on.
            ProtocolFilters.ProtocolFilters.pf_free();
        }

        /// Gets pointer to nfapi::NF_EventHandler structure.
        /// <returns>Pointer to nfapi::NF_EventHandler structure.</returns>
        static public unsafe NF_EventHandler pf_getNFEventHandler()
        {
            // Each call wraps the native handler pointer in a new proxy object.
            return new NF_EventHandlerProxy(ProtocolFilters.ProtocolFilters.pf_getNFEventHandler());
        }
        
        /// <summary>
        /// Posts PFObject inject request. Call this function only from dataAvailable or dataPartAvailable callbacks.
        /// </summary>
        /// <param name="id">Connection passed to data processing functions.</param>
        /// <param name="pObject">Pointer to the object structure.</param>
        /// <returns>True on success and false on failure.</returns>
        /// \sa tcpPostSend(), tcpPostReceive(), dataAvailable(), dataPartAvailable()
        static public unsafe bool pf_postObject(UInt64 id, PFObject pObject)
        {
            // The object must be a PFObjectImpl, which is what create() and the callbacks supply.
            // Any other PFObject subclass throws InvalidCastException, and null throws
            // NullReferenceException. A nonzero native result means success.
            return (ProtocolFilters.ProtocolFilters.pf_postObject(id, ((PFObjectImpl)pObject).getBaseObject()) != 0);
        }
        
        /// Adds filter to default filter queue.
        /// <param name="id">Connection passed to data processing functions.</param>
        /// <param name="type">Filter type to add.</param>
        /// <param name="flags">Flags controling filter behavior.</param>
        /// <param name="target">Target for operations.</param>
        /// <param name="typeBase">Reserved for future use. Sets to PF_DEFAULT.</param>
        /// <returns>True on success and false on failure.</returns>
        /// \sa pf_deleteFilter(), pf_getFilterCount()
        static public bool pf_addFilter(UInt64 id, PF_FilterType type, PF_FilterFlags flags, PF_OpTarget target, PF_FilterType typeBase)
        {
            // The enums are cast by numeric value and the flags are passed as a raw uint, so
            // combined flag bits reach the native call unchanged. A nonzero result means success.
            return (ProtocolFilters.ProtocolFilters.pf_addFilter(id, (ProtocolFilters._PF_FilterType)type, (uint)flags, (ProtocolFilters._PF_OpTarget)target, (ProtocolFilters._PF_FilterType)typeBase) != 0);
        }
        
        /// <summary>
        /// Deletes filter from default filter queue. Implementation should only delete the first filter with type equal to argument.
        /// </summary>
        /// <param name="id">Connection passed to data processing functions.</param>
        /// <param name="type">Filter type to remove.</param>
        /// <returns>True on success and false on failure.</returns>
        /// \sa pf_addFilter(), pf_getFilterCount()
        static public bool pf_deleteFilter(UInt64 id, PF_FilterType type)
        {
            // A nonzero native result maps to true.
            return (ProtocolFilters.ProtocolFilters.pf_deleteFilter(id, (ProtocolFilters._PF_FilterType)type) != 0);
        }
        
        /// Gets filters count in default filter queue.
        /// <param name="id">Connection passed to data processing functions.</param>
        /// <returns>Number of filters.</returns>
        /// \sa pf_addFilter(), pf_deleteFilter()
        static public int pf_getFilterCount(UInt64 id)
        {
            return ProtocolFilters.ProtocolFilters.pf_getFilterCount(id);
        }
    }

    /// Performs operation defaults for the pfapinet.PFEvents derived classes.
    public abstract class PFEventsDefault : PFEvents
    {
        /// <summary>
        /// Called when new connection established but before SSL handshake.
        /// </summary>
        /// <param name="id">Connection ID of connection created.</param>
        /// <param name="pConnInfo">Instance of nfapinet.NF_TCP_CONN_INFO class.</param>
        abstract public void tcpConnected(UInt64 id, NF_TCP_CONN_INFO pConnInfo);
        
        /// <summary>
        /// Called when filtered data available.
        /// </summary>
        /// <param name="id">Connection passed to data processing functions.</param>
        /// <param name="pObject">Instance of PFObject class.</param>
        /// \sa PFObject::free()
        abstract public void dataAvailable(UInt64 id, PFObject pObject);

        /// Called during driver start to allow initialize per thread data.
        public virtual void threadStart()
        {
        }

        /// Called during driver stop to allow deinitialize per thread data.
        public virtual void threadEnd()
        {
        }

        /// Called when TCP connection request is received. Overwrite this function to filter connections.
        /// <param name="id">Connection ID of connection requested.</param>
        /// <param name="pConnInfo">Instance of nfapinet.NF_TCP_CONN_INFO class.</param>
        public virtual void tcpConnectRequest(UInt64 id, NF_TCP_CONN_INFO pConnInfo)
        {
        }

        /// Called when TCP connection closed.
        /// <param name="id">Connection ID established before.</param>
        /// <param name="pConnInfo">Instance of nfapinet.NF_TCP_CONN_INFO class.</param>
        /// <remarks>This function is mostly useful for freeing per connection resources.</remarks>
        public virtual void tcpClosed(UInt64 id, NF_TCP_CONN_INFO pConnInfo)
        {
        }

        /// Called when UDP connection message received first time.
        /// <param name="id">Connection ID of connection created.</param>
        /// <param name="pConnInfo">Instance of nfapinet.NF_UDP_CONN_INFO class.</param>
        public virtual void udpCreated(UInt64 id, NF_UDP_CONN_INFO pConnInfo)
        {
        }

        /// <summary>
        /// Calls when UDP connection request is received. Overwrite this function to filter connections.
        /// </summary>
        /// <param name="id">Requested connection ID.</param>
        /// <param name="pConnReq">Instance of nfapinet.NF_UDP_CONN_REQUEST class.</param>
        /// <remarks>You MUST initialize pConnReq->filteringFlag before usage.</remarks>
        /// \sa nf_udpDisableFiltering()
        public virtual void udpConnectRequest(UInt64 id, NF_UDP_CONN_REQUEST pConnReq)
        {
        }

        /// Called when UDP connection closed.
        /// <param name="id">Connection ID established before.</param>
        /// <param name="pConnInfo">Instance of nfapinet.NF_UDP_CONN_INFO class.</param>
        /// <remarks>This function is mostly useful for freeing per connection resources.</remarks>
        public virtual void udpClosed(UInt64 id, NF_UDP_CONN_INFO pConnInfo)
        {
        }

        /// <summary>
        /// Called when new "data part" available. This function determines if data found in object buffer class should be filtered or passed through. Stream in object buffer can contain last received part of data but not all data available.
        /// This function is useful if your filters does not require access to entire buffer and can decide to stop or continue filtering after examining small buffer part.
        /// This can save much memory in case of big buffers.
        /// </summary>
        /// <param name="id">Connection passed to data processing functions.</param>
        /// <param name="pObject">Instance of PFObjectclass.</param>
        /// <returns>Final data processing decision.</returns>
        /// \sa dataAvailable()
        public virtual PF_DATA_PART_CHECK_RESULT dataPartAvailable(UInt64 id, PFObject pObject)
        {
            // Returning DPCR_FILTER by default keeps the data in the filter, so handlers that only
            // override dataAvailable still receive the object there.
            return PF_DATA_PART_CHECK_RESULT.DPCR_FILTER;
        }

        /// Sends data to the server without filtering. Disables filtering when the connection has no filters and calls nfapinet.NFAPI.nf_tcpPostSend().
        /// <param name="id">Connection ID established before.</param>
        /// <param name="buf">Pointer to buffer for sending.</param>
        /// <param name="len">Length of data to send.</param>
        /// <returns>nfapinet.NF_STATUS returned by nfapinet.NFAPI.nf_tcpPostSend() function.</returns>
        public virtual unsafe NF_STATUS tcpPostSend(UInt64 id, byte* buf, int len)
        {
            // When the connection has no filters, filtering is switched off for it before this
            // buffer is posted, so later traffic skips the filter path. The current buffer is
            // still sent either way.
            if (ProtocolFilters.ProtocolFilters.pf_getFilterCount(id) == 0)
                nfapinet.NFAPI.nf_tcpDisableFiltering(id);
            return nfapinet.NFAPI.nf_tcpPostSend(id, buf, len);
        }

        /// Provides received data to client without filtering. Disables filtering when the connection has no filters and calls nfapinet.NFAPI.nf_tcpPostReceive().
        /// <param name="id">Connection ID established before.</param>
        /// <param name="buf">Pointer to received data buffer.</param>
        /// <param name="len">Length of data received.</param>
        /// <returns>nfapinet.NF_STATUS returned by nfapinet.NFAPI.nf_tcpPostReceive() function.</returns>
        public virtual unsafe NF_STATUS tcpPostReceive(UInt64 id, byte* buf, int len)
        {
            // This applies the same rule as tcpPostSend: with zero filters, filtering is disabled
            // for the connection first, and then the received data is passed on.
            if (ProtocolFilters.ProtocolFilters.pf_getFilterCount(id) == 0)
                nfapinet.NFAPI.nf_tcpDisableFiltering(id);
            return nfapinet.NFAPI.nf_tcpPostReceive(id, buf, len);
        }

        /// <summary>
        /// Sets connection state. Calls default nfapinet.NFAPI.nf_tcpSetConnectionState().
        /// </summary>
        /// <param name="id">Connection ID to set state for.</param>
        /// <param name="suspended">Desired connection state (true for suspended and false for running).</param>
        /// <returns>nfapinet.NF_STATUS returned by nfapinet.NFAPI.nf_tcpSetConnectionState() function.</returns>
        public virtual NF_STATUS tcpSetConnectionState(UInt64 id, int suspended)
        {
            return nfapinet.NFAPI.nf_tcpSetConnectionState(id, suspended);
        }

        /// Sends UDP datagram without filtering. Calls default nfapinet.NFAPI.nf_udpPostSend().
        /// <param name="id">Connection ID established before.</param>
        /// <param name="remoteAddress">Remote IP address for sending datagram.</param>
        /// <param name="buf">Pointer to buffer for sending.</param>
        /// <param name="len">Length of data to send.</param>
        /// <returns>nfapinet.NF_STATUS returned by nfapinet.NFAPI.nf_udpPostSend() function.</returns>
        public virtual unsafe NF_STATUS udpPostSend(UInt64 id, byte[] remoteAddress, byte* buf, int len)
        {
            // Unlike the TCP paths, no filter count is checked here, and the datagram is posted as
            // is.
            return NFAPI.nf_udpPostSend(id, remoteAddress, buf, len);
        }

        /// Provides received UDP datagram to client without filtering. Calls default nfapinet.NFAPI.nf_udpPostReceive().
        /// <param name="id">Connection ID established before.</param>
        /// <param name="remoteAddress">Remote IP address of the datagram.</param>
        /// <param name="buf">Pointer to receive buffer.</param>
        /// <param name="len">Length of data received.</param>
        /// <returns>nfapinet.NF_STATUS returned by nfapinet.NFAPI.nf_udpPostReceive() function.</returns>
        public virtual unsafe NF_STATUS udpPostReceive(UInt64 id, byte[] remoteAddress, byte* buf, int len)
        {
            return NFAPI.nf_udpPostReceive(id, remoteAddress, buf, len);
        }

        /// <summary>
        /// Sets connection state. Calls default nfapinet.NFAPI.nf_udpSetConnectionState().
        /// </summary>
        /// <param name="id">Connection ID to set state for.</param>
        /// <param name="suspended">Desired connection state (true for suspended and false for running).</param>
        /// <returns>nfapinet.NF_STATUS returned by nfapinet.NFAPI.nf_udpSetConnectionState() function.</returns>
        public virtual NF_STATUS udpSetConnectionState(UInt64 id, int suspended)
        {
            return NFAPI.nf_udpSetConnectionState(id, suspended);
        }
    }

}
