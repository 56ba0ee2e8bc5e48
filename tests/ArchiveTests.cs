/*
 * Round-trip tests for the archive code. Each test writes a small archive by hand and reads it
 * with ResourcesBin, then checks extraction, rebuilding through ResourcesBin_Builder, and saving
 * and reloading a Patch. xUnit makes a new instance for each test, so each test gets its own temp
 * folder, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ChronoTrigger;
using ChronoTrigger.Builders;
using Xunit;

namespace CTExplore.Tests
{
    public class ArchiveTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ctexplore_tests_" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The last entry is empty, so a zero-size entry whose offset equals the end of the one
        /// before is covered.
        /// </summary>
        private static readonly string[] Paths = { "ui/title.png", "text/en.msg", "sound/bgm01.ogg" };
        private static readonly byte[][] Datas = { new byte[] { 1, 2, 3 }, Encoding.UTF8.GetBytes("hello"), new byte[0] };

        public ArchiveTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Writes an archive by the layout in the README: count, then path\0, offset and size per
        /// entry, then the data
        /// </summary>
        private string WriteArchive(string name)
        {
            string path = Path.Combine(_dir, name);
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Paths.Length);
                // 4 bytes of count, then per entry the path, its '\0', a 4-byte offset and a
                // 4-byte size. The paths are 12, 11 and 15 characters long, so the data starts at
                // 4 + 21 + 20 + 24 = 69, and the entries sit at 69, 72 and 77. Character counts
                // equal UTF-8 byte counts only because these paths are ASCII.
                uint offset = (uint)(4 + Paths.Sum(p => p.Length + 9));
                for (int i = 0; i < Paths.Length; i++)
                {
                    // BinaryWriter writes a byte array raw, without a length prefix, and the uint
                    // values as 4 little-endian bytes.
                    writer.Write(Encoding.UTF8.GetBytes(Paths[i] + "\0"));
                    writer.Write(offset);
                    writer.Write((uint)Datas[i].Length);
                    offset += (uint)Datas[i].Length;
                }
                foreach (byte[] data in Datas)
                {
                    writer.Write(data);
                }
            }
            return path;
        }

        private ResourcesBin SerializeAndReopen(ResourcesBin_Builder builder, string name)
        {
            string path = Path.Combine(_dir, name);
            var percents = new List<int>();
            using (FileStream fs = File.OpenWrite(path))
            {
                builder.Serialize(fs, percents.Add);
            }
            // The last progress report must be 100, so a serialize that stops early fails here.
            Assert.Equal(100, percents.Last());
            return ResourcesBin.FromFile(path);
        }

        private static byte[] DataOf(ResourcesBin bin, string path)
        {
            string outDir = Path.Combine(Path.GetTempPath(), "ctexplore_entry_" + Guid.NewGuid().ToString("N"));
            try
            {
                // Single fails if the path is missing or appears twice; the file read is the one
                // at the path SaveTo returns.
                return File.ReadAllBytes(bin.Entries.Single(e => e.Path == path).SaveTo(outDir));
            }
            finally
            {
                Directory.Delete(outDir, true);
            }
        }

        [Fact]
        public void FromFile_ListsEntriesInOrder_AndExtractAllWritesEachUnderItsPath()
        {
            ResourcesBin bin = ResourcesBin.FromFile(WriteArchive("resources.bin"));
            Assert.Equal(Paths, bin.Entries.Select(e => e.Path));

            string outDir = Path.Combine(_dir, "out");
            var states = new List<string>();
            // The cast makes the user state string.Format's argument array; passed as one object,
            // {1} would have no argument and Format would throw.
            bin.ExtractAll(outDir, (p, u) => states.Add(p + ":" + string.Format("Extracting file {0} of {1}", (object[])u)));

            // Each percent is i/3 rounded down: 1 gives 33, 2 gives 66, 3 gives 100.
            Assert.Equal(new[] { "33:Extracting file 1 of 3", "66:Extracting file 2 of 3", "100:Extracting file 3 of 3" }, states);
            for (int i = 0; i < Paths.Length; i++)
            {
                Assert.Equal(Datas[i], File.ReadAllBytes(Path.Combine(outDir, Paths[i])));
            }
        }

        [Fact]
        public void Builder_SerializesReplacements_AndUnsetOrClearTakesThemBack()
        {
            var builder = new ResourcesBin_Builder(ResourcesBin.FromFile(WriteArchive("resources.bin")));
            Assert.False(builder.HasAdditions());

            string replacementFile = Path.Combine(_dir, "replacement.msg");
            File.WriteAllBytes(replacementFile, Encoding.UTF8.GetBytes("bonjour, monde"));
            // Set takes either the bytes themselves or the path of a file that holds them.
            builder.Set(Paths[0], new byte[] { 9, 9, 9, 9, 9 });
            builder.Set(Paths[1], replacementFile);
            Assert.True(builder.HasAdditions());
            Assert.Equal(new[] { Paths[0], Paths[1] }, builder.GetAdditions().Select(a => a.Path));

            ResourcesBin saved = SerializeAndReopen(builder, "resources_0.bin");
            // The entry that was not replaced keeps its data, and the entry order stays the same.
            Assert.Equal(Paths, saved.Entries.Select(e => e.Path));
            Assert.Equal(new byte[] { 9, 9, 9, 9, 9 }, DataOf(saved, Paths[0]));
            Assert.Equal("bonjour, monde", Encoding.UTF8.GetString(DataOf(saved, Paths[1])));
            Assert.Equal(Datas[2], DataOf(saved, Paths[2]));

            // Unset removes one replacement and Clear removes all, without touching the archive
            // already saved.
            builder.Unset(Paths[0]);
            Assert.Equal(new[] { Paths[1] }, builder.GetAdditions().Select(a => a.Path));
            builder.Clear();
            Assert.False(builder.HasAdditions());
        }

        [Fact]
        public void Patch_SavedAndLoaded_ReplacesTheSameEntries_UntilItsFoldersAreCleaned()
        {
            string archive = WriteArchive("resources.bin");
            var builder = new ResourcesBin_Builder(ResourcesBin.FromFile(archive));
            builder.Set(Paths[1], Encoding.UTF8.GetBytes("patched text"));
            builder.Set(Paths[2], new byte[] { 7, 0, 7 });

            var saveStates = new List<object>();
            string patchPath = Path.Combine(_dir, "mine.ctp");
            // The user state of each Patch progress report is the entry's path.
            Patch.FromBuilder(builder, (p, u) => saveStates.Add(u)).ToFile(patchPath);
            Assert.Equal(new object[] { Paths[1], Paths[2] }, saveStates);

            Patch loaded = Patch.FromFile(patchPath, (p, u) => { });
            // Replacements come back in the order they were written to the zip.
            Assert.Equal(new[] { Paths[1], Paths[2] }, loaded.Replacements.Select(r => r.CTPath));
            Assert.Equal("patched text", File.ReadAllText(loaded.Replacements[0].FilePath));

            var fresh = new ResourcesBin_Builder(ResourcesBin.FromFile(archive));
            foreach (PatchEntry entry in loaded.Replacements)
            {
                // Applying the loaded files by path must give the same archive as the original
                // builder did.
                fresh.Set(entry.CTPath, entry.FilePath);
            }
            ResourcesBin saved = SerializeAndReopen(fresh, "resources_0.bin");
            Assert.Equal(Datas[0], DataOf(saved, Paths[0]));
            Assert.Equal("patched text", Encoding.UTF8.GetString(DataOf(saved, Paths[1])));
            Assert.Equal(new byte[] { 7, 0, 7 }, DataOf(saved, Paths[2]));

            // This deletes the folders of every patch made in the process, including the one from
            // FromBuilder, so every FilePath is left pointing at nothing.
            Patch.CleanPatchDirectories();
            Assert.All(loaded.Replacements, r => Assert.False(File.Exists(r.FilePath)));
        }
    }
}
