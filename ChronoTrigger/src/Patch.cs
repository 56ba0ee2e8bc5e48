/*
 * Turns a builder's additions, or a .ctp zip, into a Patch whose entries each point at a file on
 * disk, and writes such a Patch back out as a zip. Both loaders go through FromEntries, which
 * saves every entry's data into a fresh folder under the temp path and records that folder in a
 * static list shared by all patches and threads. The files last until CleanPatchDirectories
 * deletes every recorded folder; after that, any Patch made earlier points at missing files, and
 * its ToFile throws when it opens one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ChronoTrigger.Builders;
using ICSharpCode.SharpZipLib.Zip;

namespace ChronoTrigger
{
    /// <summary>
    /// A set of replacements, saved as a .ctp file: a zip whose entry names are the CTPaths.
    /// Replacement data lives in patch folders under the temp folder until CleanPatchDirectories.
    /// </summary>
    public class Patch
    {
        private static readonly List<string> _patchDirectories = new List<string>();

        public PatchEntry[] Replacements { get; private set; }

        private Patch(PatchEntry[] replacements)
        {
            Replacements = replacements;
        }

        public static Patch FromBuilder(ResourcesBin_Builder builder, Action<int, object> progress)
        {
            return FromEntries(builder.GetAdditions(), progress);
        }

        public static Patch FromFile(string path, Action<int, object> progress)
        {
            List<ResourcesEntry> entries = new List<ResourcesEntry>();
            // Each entry is read whole into memory, and its name becomes the path unchanged, so
            // Replacements keeps the zip's entry order.
            using (ZipFile zip = new ZipFile(path))
            {
                foreach (ZipEntry zipEntry in zip)
                {
                    using (Stream zipStream = zip.GetInputStream(zipEntry))
                    using (MemoryStream data = new MemoryStream())
                    {
                        zipStream.CopyTo(data);
                        entries.Add(new ResourcesEntry(zipEntry.Name, data.ToArray()));
                    }
                }
            }
            return FromEntries(entries.ToArray(), progress);
        }

        /// <summary>
        /// Writes each entry into a new patch folder, reporting its path as it goes
        /// </summary>
        private static Patch FromEntries(ResourcesEntry[] entries, Action<int, object> progress)
        {
            // The "N" format gives 32 hex digits without hyphens, so every call gets a folder of
            // its own, even for the same entries.
            string patchDir = Path.Combine(Path.GetTempPath(), "ctpatch_" + Guid.NewGuid().ToString("N"));
            // The list is static and may be cleaned from another thread, so every access holds its
            // lock.
            lock (_patchDirectories)
            {
                _patchDirectories.Add(patchDir);
            }

            PatchEntry[] replacements = new PatchEntry[entries.Length];
            for (int i = 0; i < entries.Length; i++)
            {
                // Progress is reported before the entry is saved, with the entry's path as user
                // state, so the 100% report comes just before the last write.
                progress(ResourcesBin.Percent(i + 1, entries.Length), entries[i].Path);
                replacements[i] = new PatchEntry(entries[i].Path, entries[i].SaveTo(patchDir));
            }
            return new Patch(replacements);
        }

        public void ToFile(string path)
        {
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(path)))
            {
                foreach (PatchEntry replacement in Replacements)
                {
                    // The CTPath is the entry name as it stands, and FromFile reads it back as the
                    // path.
                    zip.PutNextEntry(new ZipEntry(replacement.CTPath));
                    using (FileStream data = File.OpenRead(replacement.FilePath))
                    {
                        data.CopyTo(zip);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the patch folders this process made
        /// </summary>
        public static void CleanPatchDirectories()
        {
            lock (_patchDirectories)
            {
                foreach (string dir in _patchDirectories)
                {
                    if (Directory.Exists(dir))
                    {
                        Directory.Delete(dir, true);
                    }
                }
                // The list is cleared only after every delete succeeds; if one throws, the folders
                // stay listed for a later call.
                _patchDirectories.Clear();
            }
        }
    }
}
