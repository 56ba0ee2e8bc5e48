/*
 * Holds three settable path strings as an IConfigFormat implementation.
 */
namespace CTExplore.Config
{
    class CTConfigFormat : IConfigFormat
    {
        public string InputPath { get; set; }
        public string OutputPath { get; set; }
        public string OpenFile { get; set; }

        public CTConfigFormat()
        {
            // Only OutputPath starts empty; InputPath and OpenFile stay null until set.
            OutputPath = string.Empty;
        }
    }
}
