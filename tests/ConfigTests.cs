/*
 * Checks that ConfigFile writes a CTConfigFormat to a uniquely named temp file and reads it back
 * unchanged, and that reading a path that does not exist yet yields an object holding default
 * values.
 */
using System;
using System.IO;
using CTExplore.Config;
using Xunit;

namespace CTExplore.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void ConfigFile_ReadsBackWhatItWrote_AndMissingFileGivesDefaults()
        {
            // A fresh GUID name ensures no file exists yet, so the first read takes the
            // missing-file path.
            string path = Path.Combine(Path.GetTempPath(), "ctexplore_" + Guid.NewGuid().ToString("N") + ".ncf");
            CTConfigFormat missing = ConfigFile.ReadConfig<CTConfigFormat>(path);
            Assert.Equal(string.Empty, missing.OutputPath);
            Assert.Null(missing.OpenFile);

            try
            {
                // The '=' inside the value checks that it survives writing and reading back
                // intact.
                missing.OutputPath = "/data/out=extracted";
                missing.OpenFile = "/games/ct/resources.bin";
                ConfigFile.WriteConfig(path, missing);

                CTConfigFormat read = ConfigFile.ReadConfig<CTConfigFormat>(path);
                Assert.Equal("/data/out=extracted", read.OutputPath);
                Assert.Equal("/games/ct/resources.bin", read.OpenFile);
                // InputPath was never assigned, so it must come back null after the round trip.
                Assert.Null(read.InputPath);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
