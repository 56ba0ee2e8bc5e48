/*
 * Runs the BinaryReader and string extension methods against in-memory bytes, checking both the
 * values returned and where the stream position is left afterwards.
 */
using System.IO;
using System.Text;
using CyroRix.Core.Extensions;
using Xunit;

namespace CTExplore.Tests
{
    public class CoreExtensionsTests
    {
        [Fact]
        public void NullTerminatedReads_StopAtTerminatorAndLeaveReaderAfterIt()
        {
            var bytes = new MemoryStream();
            // Four bytes in total: three characters and their single zero terminator.
            bytes.Write(Encoding.ASCII.GetBytes("abc\0"));
            // "A" then U+0100, whose second byte is zero: only a 00 00 unit ends the wide string.
            bytes.Write(new byte[] { 0x41, 0, 0x00, 0x01, 0, 0 });
            // A trailing 0x7F byte shows whether the wide read consumed more than its own bytes.
            bytes.WriteByte(0x7F);
            bytes.Position = 0;

            using (var reader = new BinaryReader(bytes))
            {
                Assert.Equal("abc", reader.ReadNullTerminatedNarrowString());
                // Position 4 is past the terminator, so the terminator is consumed but not
                // returned.
                Assert.Equal(4, bytes.Position);
                Assert.Equal("A\u0100", reader.ReadNullTerminatedWideString());
                // 4 + 6 = 10: two UTF-16 units plus the two-byte terminator.
                Assert.Equal(10, bytes.Position);
                Assert.Equal(0x7F, reader.ReadByte());
                // Only the stream end remains, so a read that finds no terminator throws instead
                // of returning a partial string.
                Assert.Throws<EndOfStreamException>(() => reader.ReadNullTerminatedNarrowString());
            }
        }

        [Fact]
        public void AlignTo_MovesToNextMultipleOnlyWhenNotAligned()
        {
            using (var reader = new BinaryReader(new MemoryStream(new byte[16])))
            {
                reader.BaseStream.Position = 5;
                // Position 5 rounds up to the next multiple of 4, which is 8.
                reader.AlignTo(4);
                Assert.Equal(8, reader.BaseStream.Position);
                // An already aligned position stays where it is.
                reader.AlignTo(4);
                Assert.Equal(8, reader.BaseStream.Position);
            }
        }

        [Fact]
        public void SubstringSafe_CutsAtEndOfString()
        {
            // Start 2 with length 10 runs past the five characters, so the result is cut to "llo".
            Assert.Equal("llo", "hello".SubstringSafe(2, 10));
            Assert.Equal("el", "hello".SubstringSafe(1, 2));
        }
    }
}
