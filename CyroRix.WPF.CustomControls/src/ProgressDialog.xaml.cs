using System;
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Windows;

namespace CyroRix.WPF.CustomControls {
	/// <summary>
	/// A modal dialog that runs work on a BackgroundWorker and shows its progress
	/// </summary>
	public partial class ProgressDialog : Window {
		private ProgressDialog() {
			InitializeComponent();
		}

		/// <summary>
		/// Runs work over owner and returns only when it has ended. An exception from the work is
		/// thrown again here. progressFormat is filled from the reported user state: an object[]
		/// fills its places in order, any other state, or the percent when there is none, fills {0}.
		/// </summary>
		public static void Execute(Window owner, DoWorkEventHandler work, string message, string progressFormat,
			bool workerReportsProgress) {
			ProgressDialog dialog = new ProgressDialog { Owner = owner };
			dialog.MessageText.Text = message;

			Exception error = null;
			BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = workerReportsProgress };
			worker.DoWork += work;
			worker.ProgressChanged += (s, a) => {
				dialog.Progress.Value = a.ProgressPercentage;
				dialog.ProgressText.Text = string.Format(progressFormat,
					a.UserState as object[] ?? new object[] { a.UserState ?? a.ProgressPercentage });
			};
			worker.RunWorkerCompleted += (s, a) => {
				error = a.Error;
				dialog.Close();
			};
			dialog.Loaded += (s, a) => worker.RunWorkerAsync();
			// The dialog stays until the work ends, so callers can use its results after Execute.
			dialog.Closing += (s, a) => a.Cancel = worker.IsBusy;

			dialog.ShowDialog();

			if(error != null) {
				ExceptionDispatchInfo.Capture(error).Throw();
			}
		}
	}
}
