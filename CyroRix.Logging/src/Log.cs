/*
 * Appends timestamped lines to a log file beside the executing assembly. Init must run first to
 * set the file name; until then LogMessage writes nothing and returns false. Each message opens
 * the file, writes one line at its end and closes it, and any failure returns false instead of
 * throwing.
 */
using System;
using System.IO;
using System.Reflection;

namespace CyroRix.Logging {
	public static class Log {
		private static bool _doneInit;
		private static string _logFilename;

		//----------------------------------------------------------------------
		// Public properties
		//----------------------------------------------------------------------
		public static string LogPath { get; private set; }

		//----------------------------------------------------------------------
		// Public methods
		//----------------------------------------------------------------------
		public static void Init(string logFilename) {
			_logFilename = logFilename;
			_doneInit = true;
		}

		public static bool LogMessage(string message) {
			if(!_doneInit) {
				return false;
			}

			var success = true;

			try {
				using(var sw = GetLogWriter()) {
					var dt = DateTime.Now;
					sw.Write("[{0} {1}] {2}\r\n", dt.ToShortDateString(), dt.ToLongTimeString(), message);
				}
			}
			catch {
				success = false;
			}

			return success;
		}

		//----------------------------------------------------------------------
		// Helper methods
		//----------------------------------------------------------------------
		private static StreamWriter GetLogWriter() {
			if(String.IsNullOrEmpty(LogPath)) {
				string assemblyLocation = Path.GetDirectoryName(
					Assembly.GetExecutingAssembly().Location
				);

				// The path is built on the first write and cached, so a later Init with another
				// name does not change it.
				LogPath = Path.Combine(assemblyLocation, _logFilename);
			}

			var fs = File.OpenWrite(LogPath);
			// OpenWrite keeps existing content, so seeking to the end makes each write append.
			fs.Position = fs.Length;

			return new StreamWriter(fs);
		}
	}
}
