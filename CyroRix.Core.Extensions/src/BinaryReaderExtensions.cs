/*
 * Reads zero-terminated strings and skips padding in binary streams; narrow strings end at one
 * zero byte and wide strings end at a zero byte pair.
 */
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace CyroRix.Core.Extensions {
    public static class BinaryReaderExtensions {
        public static string ReadNullTerminatedNarrowString(this BinaryReader reader, Encoding encoding = null) {
            if ( encoding == null ) {
                encoding = Encoding.ASCII;
            }
            var strBytes = new List<byte>();
            while ( true ) {
                // ReadByte throws at the end of the stream, so text with no terminator fails; the
                // terminator is consumed but not returned.
                byte b = reader.ReadByte();
                if ( b == 0 ) { break; }
                strBytes.Add( b );
            }
            return encoding.GetString( strBytes.ToArray() );
        }
        public static string ReadNullTerminatedWideString( this BinaryReader reader, Encoding encoding = null ) {
            if ( encoding == null ) {
                // The default is UTF-16 little-endian, matching the two-byte units read below.
                encoding = Encoding.Unicode;
            }
            var strBytes = new List<byte>();
            while ( true ) {
                // Pairs are read together, so 41 00 00 00 yields one character and stops at the
                // second pair.
                byte b1 = reader.ReadByte();
                byte b2 = reader.ReadByte();
                if ( ( b1 == 0 ) && ( b2 == 0 ) ) { break; }// if they're BOTH zero, read, it's over
                strBytes.Add( b1 ); strBytes.Add( b2 );// otherwise append, keep going
            }
            return encoding.GetString( strBytes.ToArray() );
        }
        /// <summary>
        /// Aligns stream position to the given number of bytes, (i.e. align to 4 for dwords, 2 for words) etc.
        /// </summary>
        public static void AlignTo( this BinaryReader reader, int alignTo ) {
            long pos = reader.BaseStream.Position;

            // Position 6 aligned to 4 leaves a remainder of 2, so the stream seeks 2 forward to 8.
            var len = pos % alignTo;
            if(len != 0 ) {
                reader.BaseStream.Seek( (alignTo - len), SeekOrigin.Current );
            }
        }
    }
}
