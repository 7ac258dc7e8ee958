using nfapinet;
using nfapi;

   //
   // NF_EventHandler proxy holding a native nfapi event handler
   //
   public unsafe class NF_EventHandlerProxy : nfapinet.NF_EventHandler
   {
      /// <summary>
      /// The proxy does not free or own this pointer, so the native handler must outlive every use
      /// of the proxy.
      /// </summary>
      public nfapi.NF_EventHandler * m_pHandler;
      public NF_EventHandlerProxy(nfapi.NF_EventHandler* pHandler)
      {
         m_pHandler = pHandler;
      }
   }
