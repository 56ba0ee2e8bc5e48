namespace ChronoTrigger
{
    /// <summary>
    /// One replacement of a patch: the entry's path in the archive and a file holding its data
    /// </summary>
    public class PatchEntry
    {
        public string CTPath { get; private set; }
        public string FilePath { get; private set; }

        internal PatchEntry(string ctPath, string filePath)
        {
            CTPath = ctPath;
            FilePath = filePath;
        }
    }
}
