using System;

namespace CyroRix.Core.Extensions {
    public static class StringExtensions {
        /// <summary>
        /// Substring, but does not complain if the length provided would go off the end of the string (instead grabbing until the end of the string)
        /// </summary>
        public static string SubstringSafe( this string str, int startIdx, int length ) {
            return str.Substring( startIdx, Math.Min( length, ( str.Length - startIdx ) ) );
        }
    }
}
