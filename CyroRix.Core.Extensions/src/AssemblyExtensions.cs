/*
 * Returns the folder of the assembly that contains this code, derived from its file location.
 */
using System.IO;
using System.Reflection;

namespace CyroRix.Core.Extensions {
    public static class AssemblyExtensions {
        public static string GetExecutingDirectory() {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
    }
}
