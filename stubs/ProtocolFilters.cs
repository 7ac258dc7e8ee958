// Stand-in for the native protocol-filtering engine (ProtocolFilters), which is not rebuilt here.
// It keeps objects and streams in unmanaged memory, a filter queue per connection, and hands the
// driver's data to the library's events as raw objects: it parses no protocol.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using nfapi;

namespace ProtocolFilters
{
   // The native enums keep the numbers of the managed ones in pfapinet.cs.

   public enum _PF_ObjectType
   {
      /// <summary>
      /// This enum lists only some of the engine's object types.
      /// </summary>
      OT_NULL = 0, OT_TCP_DISCONNECT_LOCAL = 1, OT_TCP_DISCONNECT_REMOTE = 2,
      OT_RAW_OUTGOING = 600, OT_RAW_INCOMING = 601, OT_HTTPS_PROXY_REQUEST = 500,
      OT_SMTP_MAIL_OUTGOING = 400, OT_POP3_MAIL_INCOMING = 300, OT_HTTP_REQUEST = 200, OT_HTTP_RESPONSE = 201
   };

   /// <summary>
   /// This enum lists only some of the engine's filter types.
   /// </summary>
   public enum _PF_FilterType { FT_NONE = 0, FT_SSL = 100, FT_HTTP = 200, FT_POP3 = 300, FT_SMTP = 400, FT_PROXY = 500, FT_RAW = 600 };

   public enum _PF_OpTarget { OT_FIRST, OT_PREV, OT_NEXT, OT_LAST };

   public enum _PF_DATA_PART_CHECK_RESULT { DPCR_MORE_DATA_REQUIRED, DPCR_FILTER, DPCR_FILTER_READ_ONLY, DPCR_BYPASS, DPCR_BLOCK };

   /// <summary>
   /// Empty in this stub, whereas in the engine a header field carries a name and a value.
   /// </summary>
   public struct PFHeaderField
   {
   }

   /// <summary>
   /// The library's event table. The engine calls each slot with the table pointer first.
   /// </summary>
   public unsafe struct PFEvents
   {
      public void* threadStart;
      public void* threadEnd;
      public void* tcpConnectRequest;
      public void* tcpConnected;
      public void* tcpClosed;
      public void* udpCreated;
      public void* udpConnectRequest;
      public void* udpClosed;
      public void* dataAvailable;
      public void* dataPartAvailable;
      public void* tcpPostSend;
      public void* tcpPostReceive;
      public void* tcpSetConnectionState;
      public void* udpPostSend;
      public void* udpPostReceive;
      public void* udpSetConnectionState;
   }

   /// <summary>
   /// A growable byte stream with a position.
   /// </summary>
   public unsafe struct PFStream
   {
      Byte* data;
      UInt64 length;
      UInt64 capacity;
      internal UInt64 position;

      /// <summary>
      /// Origin 0 counts from the start, 1 from the position and 2 from the end. The offset adds
      /// in two's complement, so a negative one moves back. The position stays within the stream.
      /// </summary>
      public UInt64 seek(UInt64 offset, Int32 origin)
      {
         UInt64 from = origin == 0 ? 0 : origin == 1 ? position : length;
         position = Math.Min(unchecked(from + offset), length);
         return position;
      }

      public UInt32 read(Byte* buffer, UInt32 size)
      {
         UInt32 count = (UInt32)Math.Min(size, length - position);
         Buffer.MemoryCopy(data + position, buffer, count, count);
         position += count;
         return count;
      }

      public UInt32 write(Byte* buffer, UInt32 size)
      {
         if (position + size > capacity)
         {
            capacity = Math.Max(position + size, capacity * 2);
            data = (Byte*)(data == null ? Marshal.AllocHGlobal((IntPtr)(Int64)capacity) : Marshal.ReAllocHGlobal((IntPtr)data, (IntPtr)(Int64)capacity));
         }
         Buffer.MemoryCopy(buffer, data + position, size, size);
         position += size;
         length = Math.Max(length, position);
         return size;
      }

      public UInt64 size()
      {
         return length;
      }

      public UInt64 copyTo(PFStream* pStream)
      {
         return pStream->write(data, (UInt32)length);
      }

      public UInt64 setEndOfStream()
      {
         length = position;
         return length;
      }

      public void reset()
      {
         length = 0;
         position = 0;
      }

      internal Byte* getData()
      {
         return data;
      }

      internal static PFStream* create()
      {
         PFStream* s = (PFStream*)Marshal.AllocHGlobal(sizeof(PFStream));
         *s = new PFStream();
         return s;
      }

      internal void free()
      {
         if (data != null)
            Marshal.FreeHGlobal((IntPtr)data);
         fixed (PFStream* self = &this)
            Marshal.FreeHGlobal((IntPtr)self);
      }
   }

   /// <summary>
   /// A typed object that owns its streams.
   /// </summary>
   public unsafe struct PFObject
   {
      _PF_ObjectType type;
      bool readOnly;
      internal Int32 streamCount;
      internal PFStream** streams;

      public _PF_ObjectType getType()
      {
         return type;
      }

      public void setType(_PF_ObjectType value)
      {
         type = value;
      }

      public bool isReadOnly()
      {
         return readOnly;
      }

      public void setReadOnly(bool value)
      {
         readOnly = value;
      }

      public Int32 getStreamCount()
      {
         return streamCount;
      }

      public PFStream* getStream(Int32 index)
      {
         return (index < 0 || index >= streamCount) ? null : streams[index];
      }

      public void clear()
      {
         for (int i = 0; i < streamCount; i++)
            streams[i]->free();
         if (streams != null)
            Marshal.FreeHGlobal((IntPtr)streams);
         streams = null;
         streamCount = 0;
      }

      public PFObject* clone()
      {
         PFObject* copy = ProtocolFilters.PFObject_create(type, streamCount);
         copy->readOnly = readOnly;
         for (int i = 0; i < streamCount; i++)
         {
            streams[i]->copyTo(copy->streams[i]);
            copy->streams[i]->position = streams[i]->position;
         }
         return copy;
      }

      public void free()
      {
         clear();
         fixed (PFObject* self = &this)
            Marshal.FreeHGlobal((IntPtr)self);
      }

      internal static PFObject* create(_PF_ObjectType type, Byte* buf, Int32 len)
      {
         PFObject* obj = ProtocolFilters.PFObject_create(type, 1);
         obj->streams[0]->write(buf, (UInt32)len);
         obj->streams[0]->seek(0, 0);
         return obj;
      }
   }

   public static unsafe class ProtocolFilters
   {
      const UInt32 FF_DONT_FILTER_IN = 1, FF_DONT_FILTER_OUT = 2, FF_READ_ONLY_IN = 4, FF_READ_ONLY_OUT = 8;

      class Filter
      {
         public _PF_FilterType type;
         public UInt32 flags;
      }

      /// <summary>
      /// One direction of a connection: the part waiting for a decision, and whether filtering
      /// of that direction was given up.
      /// </summary>
      class Direction
      {
         public List<Byte> pending = new List<Byte>();
         public bool bypass;
      }

      class Connection
      {
         public List<Filter> filters = new List<Filter>();
         public Direction outgoing = new Direction();
         public Direction incoming = new Direction();
         public bool blocked;
      }

      static PFEvents* s_events;
      static NF_EventHandler* s_handler;
      static Dictionary<UInt64, Connection> s_connections = new Dictionary<UInt64, Connection>();

      public static PFObject* PFObject_create(_PF_ObjectType type, Int32 nStreams)
      {
         PFObject* obj = (PFObject*)Marshal.AllocHGlobal(sizeof(PFObject));
         *obj = new PFObject();
         obj->setType(type);
         obj->streams = (PFStream**)Marshal.AllocHGlobal(nStreams * sizeof(PFStream*));
         for (; obj->streamCount < nStreams; obj->streamCount++)
            obj->streams[obj->streamCount] = PFStream.create();
         return obj;
      }

      public static Int32 pf_init(PFEvents* pHandler)
      {
         s_events = pHandler;
         return 1;
      }

      public static void pf_free()
      {
         s_events = null;
         s_connections.Clear();
      }

      /// <summary>
      /// Returns the engine's driver-facing handler, the same table on every call.
      /// </summary>
      public static NF_EventHandler* pf_getNFEventHandler()
      {
         if (s_handler == null)
         {
            s_handler = (NF_EventHandler*)Marshal.AllocHGlobal(sizeof(NF_EventHandler));
            s_handler->threadStart = (delegate*<NF_EventHandler*, void>)&threadStart;
            s_handler->threadEnd = (delegate*<NF_EventHandler*, void>)&threadEnd;
            s_handler->tcpConnectRequest = (delegate*<NF_EventHandler*, UInt64, _NF_TCP_CONN_INFO*, void>)&tcpConnectRequest;
            s_handler->tcpConnected = (delegate*<NF_EventHandler*, UInt64, _NF_TCP_CONN_INFO*, void>)&tcpConnected;
            s_handler->tcpClosed = (delegate*<NF_EventHandler*, UInt64, _NF_TCP_CONN_INFO*, void>)&tcpClosed;
            s_handler->tcpSend = (delegate*<NF_EventHandler*, UInt64, SByte*, Int32, void>)&tcpSend;
            s_handler->tcpReceive = (delegate*<NF_EventHandler*, UInt64, SByte*, Int32, void>)&tcpReceive;
            s_handler->udpCreated = (delegate*<NF_EventHandler*, UInt64, _NF_UDP_CONN_INFO*, void>)&udpCreated;
            s_handler->udpConnectRequest = (delegate*<NF_EventHandler*, UInt64, _NF_UDP_CONN_REQUEST*, void>)&udpConnectRequest;
            s_handler->udpClosed = (delegate*<NF_EventHandler*, UInt64, _NF_UDP_CONN_INFO*, void>)&udpClosed;
            s_handler->udpSend = (delegate*<NF_EventHandler*, UInt64, Byte*, SByte*, Int32, void>)&udpSend;
            s_handler->udpReceive = (delegate*<NF_EventHandler*, UInt64, Byte*, SByte*, Int32, void>)&udpReceive;
         }
         return s_handler;
      }

      static void threadStart(NF_EventHandler* @this)
      {
         ((delegate*<PFEvents*, void>)s_events->threadStart)(s_events);
      }

      static void threadEnd(NF_EventHandler* @this)
      {
         ((delegate*<PFEvents*, void>)s_events->threadEnd)(s_events);
      }

      static void tcpConnectRequest(NF_EventHandler* @this, UInt64 id, _NF_TCP_CONN_INFO* pConnInfo)
      {
         ((delegate*<PFEvents*, UInt64, _NF_TCP_CONN_INFO*, void>)s_events->tcpConnectRequest)(s_events, id, pConnInfo);
      }

      static void tcpConnected(NF_EventHandler* @this, UInt64 id, _NF_TCP_CONN_INFO* pConnInfo)
      {
         s_connections[id] = new Connection();
         ((delegate*<PFEvents*, UInt64, _NF_TCP_CONN_INFO*, void>)s_events->tcpConnected)(s_events, id, pConnInfo);
      }

      static void tcpClosed(NF_EventHandler* @this, UInt64 id, _NF_TCP_CONN_INFO* pConnInfo)
      {
         ((delegate*<PFEvents*, UInt64, _NF_TCP_CONN_INFO*, void>)s_events->tcpClosed)(s_events, id, pConnInfo);
         s_connections.Remove(id);
      }

      static void udpCreated(NF_EventHandler* @this, UInt64 id, _NF_UDP_CONN_INFO* pConnInfo)
      {
         ((delegate*<PFEvents*, UInt64, _NF_UDP_CONN_INFO*, void>)s_events->udpCreated)(s_events, id, pConnInfo);
      }

      static void udpConnectRequest(NF_EventHandler* @this, UInt64 id, _NF_UDP_CONN_REQUEST* pConnReq)
      {
         ((delegate*<PFEvents*, UInt64, _NF_UDP_CONN_REQUEST*, void>)s_events->udpConnectRequest)(s_events, id, pConnReq);
      }

      static void udpClosed(NF_EventHandler* @this, UInt64 id, _NF_UDP_CONN_INFO* pConnInfo)
      {
         ((delegate*<PFEvents*, UInt64, _NF_UDP_CONN_INFO*, void>)s_events->udpClosed)(s_events, id, pConnInfo);
      }

      static void udpSend(NF_EventHandler* @this, UInt64 id, Byte* remoteAddress, SByte* buf, Int32 len)
      {
         ((delegate*<PFEvents*, UInt64, Byte*, SByte*, Int32, _NF_STATUS>)s_events->udpPostSend)(s_events, id, remoteAddress, buf, len);
      }

      static void udpReceive(NF_EventHandler* @this, UInt64 id, Byte* remoteAddress, SByte* buf, Int32 len)
      {
         ((delegate*<PFEvents*, UInt64, Byte*, SByte*, Int32, _NF_STATUS>)s_events->udpPostReceive)(s_events, id, remoteAddress, buf, len);
      }

      static void tcpSend(NF_EventHandler* @this, UInt64 id, SByte* buf, Int32 len)
      {
         tcpData(id, true, buf, len);
      }

      static void tcpReceive(NF_EventHandler* @this, UInt64 id, SByte* buf, Int32 len)
      {
         tcpData(id, false, buf, len);
      }

      static _NF_STATUS post(UInt64 id, bool outgoing, SByte* buf, Int32 len)
      {
         void* slot = outgoing ? s_events->tcpPostSend : s_events->tcpPostReceive;
         return ((delegate*<PFEvents*, UInt64, SByte*, Int32, _NF_STATUS>)slot)(s_events, id, buf, len);
      }

      static void setConnectionState(UInt64 id, Int32 suspended)
      {
         ((delegate*<PFEvents*, UInt64, Int32, _NF_STATUS>)s_events->tcpSetConnectionState)(s_events, id, suspended);
      }

      /// <summary>
      /// Data of one direction goes on as it is unless a filter of the connection covers that
      /// direction; then it is shown to the library as a raw object, and the check result decides.
      /// </summary>
      static void tcpData(UInt64 id, bool outgoing, SByte* buf, Int32 len)
      {
         Connection c;
         s_connections.TryGetValue(id, out c);
         if (c != null && c.blocked)
            return;
         // The filter's type is never looked at here. An FT_HTTP or FT_SSL filter covers a
         // direction exactly as FT_RAW does and yields raw objects, whereas the engine would parse
         // that protocol and hand over its own objects.
         bool covered = c != null && c.filters.Exists(f => (f.flags & (outgoing ? FF_DONT_FILTER_OUT : FF_DONT_FILTER_IN)) == 0);
         Direction d = covered ? (outgoing ? c.outgoing : c.incoming) : null;
         if (!covered || d.bypass)
         {
            post(id, outgoing, buf, len);
            return;
         }

         for (int i = 0; i < len; i++)
            d.pending.Add((Byte)buf[i]);
         _PF_ObjectType type = outgoing ? _PF_ObjectType.OT_RAW_OUTGOING : _PF_ObjectType.OT_RAW_INCOMING;
         Byte[] part = d.pending.ToArray();
         fixed (Byte* p = part)
         {
            _PF_DATA_PART_CHECK_RESULT res = ((delegate*<PFEvents*, UInt64, PFObject*, _PF_DATA_PART_CHECK_RESULT>)s_events->dataPartAvailable)(s_events, id, PFObject.create(type, p, part.Length));
            if (res == _PF_DATA_PART_CHECK_RESULT.DPCR_MORE_DATA_REQUIRED)
               return;
            d.pending.Clear();
            bool readOnly = c.filters.Exists(f => (f.flags & (outgoing ? FF_READ_ONLY_OUT : FF_READ_ONLY_IN)) != 0);
            if (res == _PF_DATA_PART_CHECK_RESULT.DPCR_FILTER && !readOnly)
            {
               setConnectionState(id, 1);
               ((delegate*<PFEvents*, UInt64, PFObject*, void>)s_events->dataAvailable)(s_events, id, PFObject.create(type, p, part.Length));
               setConnectionState(id, 0);
            }
            else if (res == _PF_DATA_PART_CHECK_RESULT.DPCR_FILTER || res == _PF_DATA_PART_CHECK_RESULT.DPCR_FILTER_READ_ONLY)
            {
               PFObject* obj = PFObject.create(type, p, part.Length);
               obj->setReadOnly(true);
               post(id, outgoing, (SByte*)p, part.Length);
               ((delegate*<PFEvents*, UInt64, PFObject*, void>)s_events->dataAvailable)(s_events, id, obj);
            }
            else if (res == _PF_DATA_PART_CHECK_RESULT.DPCR_BYPASS)
            {
               post(id, outgoing, (SByte*)p, part.Length);
               d.bypass = true;
            }
            else
            {
               c.blocked = true;
            }
         }
      }

      /// <summary>
      /// Puts the filter at the front for OT_FIRST and OT_PREV, at the end otherwise. typeBase is
      /// reserved. 0 for a connection the engine doesn't know.
      /// </summary>
      public static Int32 pf_addFilter(UInt64 id, _PF_FilterType type, UInt32 flags, _PF_OpTarget target, _PF_FilterType typeBase)
      {
         Connection c;
         if (!s_connections.TryGetValue(id, out c))
            return 0;
         Filter f = new Filter { type = type, flags = flags };
         if (target == _PF_OpTarget.OT_FIRST || target == _PF_OpTarget.OT_PREV)
            c.filters.Insert(0, f);
         else
            c.filters.Add(f);
         return 1;
      }

      public static Int32 pf_deleteFilter(UInt64 id, _PF_FilterType type)
      {
         Connection c;
         if (!s_connections.TryGetValue(id, out c))
            return 0;
         int index = c.filters.FindIndex(f => f.type == type);
         if (index < 0)
            return 0;
         c.filters.RemoveAt(index);
         return 1;
      }

      public static Int32 pf_getFilterCount(UInt64 id)
      {
         Connection c;
         return s_connections.TryGetValue(id, out c) ? c.filters.Count : 0;
      }

      /// <summary>
      /// Sends the object's streams, each from its start, on as one buffer: requests and outgoing
      /// objects to the server, responses and incoming ones to the client. 0 for an unknown
      /// connection or another type.
      /// </summary>
      public static Int32 pf_postObject(UInt64 id, PFObject* pObject)
      {
         bool outgoing;
         switch (pObject->getType())
         {
            case _PF_ObjectType.OT_HTTP_REQUEST:
            case _PF_ObjectType.OT_SMTP_MAIL_OUTGOING:
            case _PF_ObjectType.OT_HTTPS_PROXY_REQUEST:
            case _PF_ObjectType.OT_RAW_OUTGOING:
               outgoing = true;
               break;
            case _PF_ObjectType.OT_HTTP_RESPONSE:
            case _PF_ObjectType.OT_POP3_MAIL_INCOMING:
            case _PF_ObjectType.OT_RAW_INCOMING:
               outgoing = false;
               break;
            default:
               return 0;
         }
         if (!s_connections.ContainsKey(id))
            return 0;

         PFStream* all = PFStream.create();
         for (int i = 0; i < pObject->getStreamCount(); i++)
            pObject->getStream(i)->copyTo(all);
         post(id, outgoing, (SByte*)all->getData(), (Int32)all->size());
         all->free();
         return 1;
      }
   }
}
