using System;
using System.IO;
using System.Text;
using CyroRix.Core.Extensions;

namespace ChronoTrigger
{
    /// <summary>
    /// A resources.bin archive, read whole into memory so that no file stays open.
    /// Layout, little-endian: an Int32 entry count, then for each entry its path as a UTF-8
    /// null-terminated string, its data's UInt32 offset from the start of the file and its UInt32
    /// size, then the entries' data.
    /// </summary>
    public class ResourcesBin
    {
        internal static readonly Encoding PathEncoding = Encoding.UTF8;

        public ResourcesEntry[] Entries { get; private set; }

        private ResourcesBin(ResourcesEntry[] entries)
        {
            Entries = entries;
        }

        public static ResourcesBin FromFile(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            using (BinaryReader reader = new BinaryReader(new MemoryStream(bytes)))
            {
                ResourcesEntry[] entries = new ResourcesEntry[reader.ReadInt32()];
                for (int i = 0; i < entries.Length; i++)
                {
                    string entryPath = reader.ReadNullTerminatedNarrowString(PathEncoding);
                    uint offset = reader.ReadUInt32();
                    uint size = reader.ReadUInt32();

                    byte[] data = new byte[size];
                    Array.Copy(bytes, offset, data, 0, size);
                    entries[i] = new ResourcesEntry(entryPath, data);
                }
                return new ResourcesBin(entries);
            }
        }

        /// <summary>
        /// Writes every entry under dir, reporting the file about to be written as { number, count }
        /// </summary>
        public void ExtractAll(string dir, Action<int, object> progress)
        {
            for (int i = 0; i < Entries.Length; i++)
            {
                progress(Percent(i + 1, Entries.Length), new object[] { i + 1, Entries.Length });
                Entries[i].SaveTo(dir);
            }
        }

        /// <summary>
        /// Progress after done of count items, 1 of 3 giving 33
        /// </summary>
        internal static int Percent(int done, int count)
        {
            return (int)(((float)done / count) * 100);
        }
    }
}
