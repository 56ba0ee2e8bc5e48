using System;
using System.Windows.Controls;

namespace CyroRix.WPF.CustomControls {
	/// <summary>
	/// A read-only, scrolling view of log lines. AddLog may be called from any thread.
	/// </summary>
	public class LogTextBlock : TextBox {
		public LogTextBlock() {
			IsReadOnly = true;
			TextWrapping = System.Windows.TextWrapping.Wrap;
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
		}

		public void AddLog(string message) {
			// Handed to the control's own thread; BeginInvoke keeps a worker that logs from inside
			// a modal ProgressDialog from waiting on it.
			Dispatcher.BeginInvoke(new Action(() => {
				AppendText(Text.Length == 0 ? message : Environment.NewLine + message);
				ScrollToEnd();
			}));
		}
	}
}
