using System.IO;

namespace ChronoTrigger
{
    /// <summary>
    /// One file of a resources.bin archive: its path inside the archive and its data
    /// </summary>
    public class ResourcesEntry
    {
        public string Path { get; private set; }

        internal byte[] Data { get; private set; }

        internal ResourcesEntry(string path, byte[] data)
        {
            Path = path;
            Data = data;
        }

        /// <summary>
        /// Writes the entry's data to dir/Path, creating the folders its path names
        /// </summary>
        /// <param name="dir">The folder to extract into</param>
        /// <returns>The path of the written file</returns>
        public string SaveTo(string dir)
        {
            string filePath = System.IO.Path.Combine(dir, Path);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filePath));
            File.WriteAllBytes(filePath, Data);
            return filePath;
        }
    }
}
