using System;
using nfapinet;

namespace pfapinet
{
      public unsafe interface PFEvents
      {
         void threadStart();
         void threadEnd();

         //
         // The following events provide connected socket initialization
         // and closing notifications.
         //
         // PF_tcpConnectRequest is Request Notification, and connection
         // can be blocked by these callback.
         //
         // PF_tcpConnected is Information Notification, and filtering can
         // be initialized in the context. Connection cannot be blocked
         // by these callback, and data can be sent or received.
         //
         // PF_tcpClosed is Information Notification, and connection can be
         // blocked by these callback.
         //

         void tcpConnectRequest(UInt64 id, NF_TCP_CONN_INFO pConnInfo);
         /// <summary>
         /// Called after tcpConnectRequest allowed the connection, so filters attached here see the
         /// data from the start.
         /// </summary>
         void tcpConnected(UInt64 id, NF_TCP_CONN_INFO pConnInfo);
         void tcpClosed(UInt64 id, NF_TCP_CONN_INFO pConnInfo);

         //
         // The following events provide UDP endpoint events. 
         // PF_udpCreated and PF_udpClose are information events.
         // UDP packets sent through the endpoint can be blocked by
         // PF_udpConnectRequest.
         //

         void udpCreated(UInt64 id, NF_UDP_CONN_INFO pConnInfo);
         /// <summary>
         /// Blocking here stops packets sent through this endpoint, not the endpoint itself.
         /// </summary>
         void udpConnectRequest(UInt64 id, NF_UDP_CONN_REQUEST pConnReq);
         void udpClosed(UInt64 id, NF_UDP_CONN_INFO pConnInfo);

         //
         // The following event provide notifications for all parsed
         // stream objects.
        // See PF_Object for details.
         //

         void dataAvailable(UInt64 id, PFObject pObject);

         //
         // The following event is triggered when data is avilable and object is not parsed.
         // This can happed if the it Streaming and object is not initialized yet.
         //

         PF_DATA_PART_CHECK_RESULT dataPartAvailable(UInt64 id, PFObject pObject);

         //
         // NetFilter I/O functions
         //

         NF_STATUS tcpPostSend(UInt64 id, Byte* buf, Int32 len);
         /// <summary>
         /// Injects data toward the local side, so it reaches the application as if received from
         /// the remote host.
         /// </summary>
         NF_STATUS tcpPostReceive(UInt64 id, Byte* buf, Int32 len);
         /// <summary>
         /// A nonzero suspended value pauses the connection's data flow and zero resumes it.
         /// </summary>
         NF_STATUS tcpSetConnectionState(UInt64 id, Int32 suspended);

         /// <summary>
         /// remoteAddress carries the destination endpoint because a UDP id alone does not fix the
         /// peer.
         /// </summary>
         NF_STATUS udpPostSend(UInt64 id, Byte[] remoteAddress, Byte* buf, Int32 len);
         NF_STATUS udpPostReceive(UInt64 id, Byte[] remoteAddress, Byte* buf, Int32 len);
         NF_STATUS udpSetConnectionState(UInt64 id, Int32 suspended);
      }
}
