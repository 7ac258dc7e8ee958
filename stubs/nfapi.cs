// Stand-in for the network driver and its API (native nfapi and its .NET face nfapinet). The
// driver is a device and is not rebuilt here: its effect is what goes on the wire, so each NFAPI
// call writes one line to standard output and reports success.
using System;
using System.Text;

namespace nfapi
{
   public enum _NF_STATUS
   {
      /// <summary>
      /// Only the success code exists here, whereas the driver API also defines failure codes such
      /// as NF_STATUS_FAIL.
      /// </summary>
      NF_STATUS_SUCCESS = 0
   };

   public unsafe struct _NF_TCP_CONN_INFO
   {
      public UInt32 filteringFlag;
      public UInt32 processId;
      public Byte direction;
      public UInt16 ip_family;
      public fixed Byte localAddress[nfapinet.NFAPI.NF_MAX_ADDRESS_LENGTH];
      public fixed Byte remoteAddress[nfapinet.NFAPI.NF_MAX_ADDRESS_LENGTH];
   }

   public unsafe struct _NF_UDP_CONN_INFO
   {
      public UInt32 processId;
      public UInt16 ip_family;
      public fixed Byte localAddress[nfapinet.NFAPI.NF_MAX_ADDRESS_LENGTH];
   }

   public unsafe struct _NF_UDP_CONN_REQUEST
   {
      public UInt32 filteringFlag;
      public UInt32 processId;
      public UInt16 ip_family;
      public fixed Byte localAddress[nfapinet.NFAPI.NF_MAX_ADDRESS_LENGTH];
      public fixed Byte remoteAddress[nfapinet.NFAPI.NF_MAX_ADDRESS_LENGTH];
   }

   /// <summary>
   /// The driver's event table. The driver calls each slot with the table pointer first, then
   /// the event's arguments (buffers as sbyte*, addresses as byte*).
   /// </summary>
   public unsafe struct NF_EventHandler
   {
      public void* threadStart;
      public void* threadEnd;
      public void* tcpConnectRequest;
      public void* tcpConnected;
      public void* tcpClosed;
      public void* tcpSend;
      public void* tcpReceive;
      public void* udpCreated;
      public void* udpConnectRequest;
      public void* udpClosed;
      public void* udpSend;
      public void* udpReceive;
   }
}

namespace nfapinet
{
   public enum NF_STATUS
   {
      NF_STATUS_SUCCESS = 0
   };

   public class NF_TCP_CONN_INFO
   {
      public UInt32 filteringFlag;
      public UInt32 processId;
      public Byte direction;
      public UInt16 ip_family;
      public Byte[] localAddress;
      public Byte[] remoteAddress;
   }

   public class NF_UDP_CONN_INFO
   {
      public UInt32 processId;
      public UInt16 ip_family;
      public Byte[] localAddress;
   }

   public class NF_UDP_CONN_REQUEST
   {
      public UInt32 filteringFlag;
      public UInt32 processId;
      public UInt16 ip_family;
      public Byte[] localAddress;
      public Byte[] remoteAddress;
   }

   /// <summary>
   /// Empty in this stub, whereas the nfapinet interface declares the driver's event methods, such
   /// as tcpConnected and tcpSend.
   /// </summary>
   public interface NF_EventHandler
   {
   }

   public static unsafe class NFAPI
   {
      public const int NF_MAX_ADDRESS_LENGTH = 28;

      static NF_STATUS wire(string function, UInt64 id, string what)
      {
         Console.WriteLine(function + " " + id + " " + what);
         return NF_STATUS.NF_STATUS_SUCCESS;
      }

      static string text(Byte* buf, Int32 len)
      {
         return Encoding.UTF8.GetString(buf, len);
      }

      public static NF_STATUS nf_tcpDisableFiltering(UInt64 id)
      {
         return wire("nf_tcpDisableFiltering", id, "");
      }

      public static NF_STATUS nf_tcpPostSend(UInt64 id, Byte* buf, Int32 len)
      {
         return wire("nf_tcpPostSend", id, text(buf, len));
      }

      public static NF_STATUS nf_tcpPostReceive(UInt64 id, Byte* buf, Int32 len)
      {
         return wire("nf_tcpPostReceive", id, text(buf, len));
      }

      public static NF_STATUS nf_tcpSetConnectionState(UInt64 id, Int32 suspended)
      {
         return wire("nf_tcpSetConnectionState", id, suspended.ToString());
      }

      public static NF_STATUS nf_udpPostSend(UInt64 id, Byte[] remoteAddress, Byte* buf, Int32 len)
      {
         return wire("nf_udpPostSend", id, BitConverter.ToString(remoteAddress) + " " + text(buf, len));
      }

      public static NF_STATUS nf_udpPostReceive(UInt64 id, Byte[] remoteAddress, Byte* buf, Int32 len)
      {
         return wire("nf_udpPostReceive", id, BitConverter.ToString(remoteAddress) + " " + text(buf, len));
      }

      public static NF_STATUS nf_udpSetConnectionState(UInt64 id, Int32 suspended)
      {
         return wire("nf_udpSetConnectionState", id, suspended.ToString());
      }
   }
}
