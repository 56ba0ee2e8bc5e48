using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ChronoTrigger.Builders
{
    /// <summary>
    /// Holds replacements for the entries of an archive and writes the archive with them
    /// </summary>
    public class ResourcesBin_Builder
    {
        private readonly ResourcesBin _archive;
        private readonly Dictionary<string, byte[]> _additions = new Dictionary<string, byte[]>();

        public ResourcesBin_Builder(ResourcesBin archive)
        {
            _archive = archive;
        }

        public void Set(string path, byte[] data)
        {
            _additions[path] = data;
        }

        public void Set(string path, string filePath)
        {
            Set(path, File.ReadAllBytes(filePath));
        }

        public void Unset(string path)
        {
            _additions.Remove(path);
        }

        public void Clear()
        {
            _additions.Clear();
        }

        public bool HasAdditions()
        {
            return _additions.Count > 0;
        }

        public ResourcesEntry[] GetAdditions()
        {
            return _additions.Select(a => new ResourcesEntry(a.Key, a.Value)).ToArray();
        }

        /// <summary>
        /// Writes every entry of the original archive in its order, replaced ones with their new
        /// data, in the layout ResourcesBin.FromFile reads
        /// </summary>
        public void Serialize(Stream stream, Action<int> progress)
        {
            ResourcesEntry[] entries = _archive.Entries;
            byte[][] paths = entries.Select(e => ResourcesBin.PathEncoding.GetBytes(e.Path)).ToArray();
            byte[][] datas = entries.Select(e => _additions.ContainsKey(e.Path) ? _additions[e.Path] : e.Data).ToArray();

            // Count, then per entry its path, terminator, offset and size.
            uint offset = (uint)(4 + paths.Sum(p => p.Length + 1 + 8));

            using (BinaryWriter writer = new BinaryWriter(stream, ResourcesBin.PathEncoding, true))
            {
                writer.Write(entries.Length);
                for (int i = 0; i < entries.Length; i++)
                {
                    writer.Write(paths[i]);
                    writer.Write((byte)0);
                    writer.Write(offset);
                    writer.Write((uint)datas[i].Length);
                    offset += (uint)datas[i].Length;
                }
                for (int i = 0; i < entries.Length; i++)
                {
                    writer.Write(datas[i]);
                    progress(ResourcesBin.Percent(i + 1, entries.Length));
                }
            }
        }
    }
}
