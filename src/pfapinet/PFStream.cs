using System;

namespace pfapinet
{
   //
   // PF_Stream is a data stream class for all streams created by protocol
   // filters.
   //
   public unsafe interface PFStream
   {
      UInt64 seek(UInt64 offset, Int32 origin);
      UInt32 read(Byte* buffer, UInt32 size);
      UInt32 write(Byte* buffer, UInt32 size);
      UInt64 size();
      /// <summary>
      /// Returns the number of bytes copied, so callers can compare it with size() to spot a short
      /// copy.
      /// </summary>
      UInt64 copyTo(PFStream pStream);
      UInt64 setEndOfStream();
      void reset();
   }
}
