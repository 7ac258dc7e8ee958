namespace pfapinet
{
   //
   // Definitions
   //

   // filter attachment flags

   public enum PF_FilterFlags
   {
      /// <summary>
      /// Zero means no flag is set, so the flags below are combined with bitwise OR.
      /// </summary>
      FF_DEFAULT =                           0x00000000, //parsing out traffic, not parsing in, no ssl
      FF_DONT_FILTER_IN =                    0x00000001,
      FF_DONT_FILTER_OUT =                   0x00000002,
      FF_READ_ONLY_IN =                      0x00000004,
      FF_READ_ONLY_OUT =                     0x00000008,
      /// <summary>
      /// SSL and TLS interception is off unless this flag is set.
      /// </summary>
      FF_SSL_TLS =                           0x00000010,
      FF_SSL_SELF_SIGNED_CERTIFICATE =       0x00000020
   };

   // filter attachment categories

   public enum PF_FilterCategory
   {
      FC_PROTOCOL_FILTER = 0,
      FC_PREPROCESSOR
   };

   // filter types

   public enum PF_FilterType
   {
      FT_NONE =      0,

      /// <summary>
      /// Filter types step by 100 and match the object type base values below, so an object type
      /// maps to its filter.
      /// </summary>
      FT_SSL =   100,
      FT_HTTP =  200,
      FT_POP3 =  300,
      FT_SMTP =  400,
      FT_PROXY = 500,
      FT_RAW  =  600
   };

   // filter detachment order

   public enum PF_OpTarget
   {
      OT_FIRST,
      OT_PREV,
      OT_NEXT,
      OT_LAST,
   };

   // http parser streams

   public enum PF_HttpStream
   {
      HS_STATUS,
      HS_HEADER,
      HS_CONTENT,
   };

   // object types

   public enum PF_ObjectType
   {
      OT_NULL =                   0,
      OT_TCP_DISCONNECT_LOCAL =      1,
      OT_TCP_DISCONNECT_REMOTE =     2,

      // Raw TCP object begin
      OT_RAW_OUTGOING =         600,
      /// <summary>
      /// Values stay within the base of their filter type, for example 600 and 601 for FT_RAW.
      /// </summary>
      OT_RAW_INCOMING =         601,
      // Raw TCP object end

      // Https proxy CONNECT object begin
      OT_HTTPS_PROXY_REQUEST =      500, // CONNECT host:port
      // Https proxy CONNECT object end

      // SMTP object begin
      OT_SMTP_MAIL_OUTGOING =    400,
      // SMTP object end

      // Pop3 object begin
      OT_POP3_MAIL_INCOMING =    300,
      // Pop3 object end

      // HTTP object begin
      OT_HTTP_REQUEST   =        200,
      OT_HTTP_RESPONSE  =        201,
      // HTTP object end
   };

   //
   // Part checkup results
   //

   public enum PF_DATA_PART_CHECK_RESULT
   {
      DPCR_MORE_DATA_REQUIRED,      // Need more data to determine what this part of stream is

      DPCR_FILTER,               // This part is fully recognized, filtering required
      DPCR_FILTER_READ_ONLY,        // This part is fully recognized, filtering required in read-only mode

      DPCR_BYPASS,                  // This part is good for us, but we don’t need to filter it


      /// <summary>
      /// Blocks the whole connection, not only this part.
      /// </summary>
      DPCR_BLOCK                    // Not identified part, block whole connection
   };
}
