/*
 * Checks the managed object and stream types on their own, without the event engine: type,
 * read-only flag and stream count, deep cloning and clearing, and stream seek, read, write, copy
 * and truncate. The write and read helpers are shared with EventTests, which uses them to fill and
 * read object streams. Parallel runs are turned off because EventTests redirects the process-wide
 * console.
 */
using System;
using System.Text;
using pfapinet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public unsafe class ObjectTests
{
    /// <summary>
    /// Asserts that every byte was accepted, so a short write fails the calling test.
    /// </summary>
    internal static void write(PFStream s, string text)
    {
        byte[] b = Encoding.ASCII.GetBytes(text);
        fixed (byte* p = b)
            Assert.Equal((uint)b.Length, s.write(p, (uint)b.Length));
    }

    /// <summary>
    /// Decodes only the count that read returns, so reading at the end gives an empty string.
    /// </summary>
    internal static string read(PFStream s, uint max)
    {
        byte[] b = new byte[max];
        fixed (byte* p = b)
            return Encoding.ASCII.GetString(b, 0, (int)s.read(p, max));
    }

    [Fact]
    public void ObjectKeepsTypeFlagsAndStreamsAndClonesDeeply()
    {
        PFObject obj = PFObject.create(PF_ObjectType.OT_HTTP_REQUEST, 3);
        Assert.Equal(PF_ObjectType.OT_HTTP_REQUEST, obj.getType());
        Assert.False(obj.isReadOnly());
        Assert.Equal(3, obj.getStreamCount());
        Assert.Null(obj.getStream(3));

        obj.setType(PF_ObjectType.OT_HTTP_RESPONSE);
        obj.setReadOnly(true);
        write(obj.getStream(2), "body");

        // The clone is deep: writing "-more" to the original afterwards, and later clearing it,
        // leave the copy's stream at 4 bytes.
        PFObject copy = obj.clone();
        write(obj.getStream(2), "-more");
        Assert.Equal(PF_ObjectType.OT_HTTP_RESPONSE, copy.getType());
        Assert.True(copy.isReadOnly());
        Assert.Equal(3, copy.getStreamCount());
        Assert.Equal(4ul, copy.getStream(2).size());
        copy.getStream(2).seek(0, 0);
        Assert.Equal("body", read(copy.getStream(2), 100));

        obj.clear();
        Assert.Equal(0, obj.getStreamCount());
        Assert.Null(obj.getStream(0));
        Assert.Equal(4ul, copy.getStream(2).size());

        // free and Dispose are both called, in either order, on each object.
        copy.free();
        copy.Dispose();
        obj.Dispose();
        obj.free();
    }

    [Fact]
    public void StreamSeeksReadsCopiesAndCuts()
    {
        using (PFObject obj = PFObject.create(PF_ObjectType.OT_RAW_OUTGOING, 2))
        {
            PFStream s = obj.getStream(0);
            write(s, "hello world");
            Assert.Equal(11ul, s.size());
            // Origin 0 is the start, 1 the current position and 2 the end. After reading "wor" the
            // position is 9, so 9 - 2 = 7 and 11 - 3 = 8. A seek past the end stops at the size,
            // 11.
            Assert.Equal(6ul, s.seek(6, 0));
            Assert.Equal("wor", read(s, 3));
            Assert.Equal(7ul, s.seek(unchecked((ulong)-2L), 1));
            Assert.Equal(8ul, s.seek(unchecked((ulong)-3L), 2));
            Assert.Equal("rld", read(s, 100));
            Assert.Equal(11ul, s.seek(5, 2));

            s.seek(5, 0);
            // Writing inside the data overwrites it: "!!" replaces " w" and the size stays 11.
            write(s, "!!");
            Assert.Equal(11ul, s.size());
            s.seek(0, 0);
            Assert.Equal("hello!!orld", read(s, 100));

            PFStream other = obj.getStream(1);
            write(other, ">");
            // copyTo copies all 11 bytes even though s sits at its end after the last read, and
            // appends them after ">" in the target.
            Assert.Equal(11ul, s.copyTo(other));
            other.seek(0, 0);
            Assert.Equal(">hello!!orld", read(other, 100));

            s.seek(5, 0);
            // setEndOfStream cuts the stream at the current position and returns the new size.
            Assert.Equal(5ul, s.setEndOfStream());
            s.seek(0, 0);
            Assert.Equal("hello", read(s, 100));

            s.reset();
            Assert.Equal(0ul, s.size());
            Assert.Equal("", read(s, 100));
        }
    }
}
