/*
 * Sends one multipart POST at a time to the subclass's ConnectionUrl and turns the reply into a
 * success flag and payload for the caller. GenerateWWWRequest starts a background worker. Its
 * DoWork fills a WWWForm with the subclass's constant entries and the per-call ones, logs them and
 * starts the post. The form later calls HandlePostComplete, which clears the busy flag, decodes
 * the reply and invokes the caller's handler. A call made while the flag is set returns without
 * any callback.
 */
using System.ComponentModel;
using System.IO;
using System.Text;

namespace CyroRix.Net {
	public abstract class Connection_PHP {

		bool _isBusy;

		protected abstract string ConnectionUrl { get; }

		public delegate void WWWOutputHandler(string message);
		public event WWWOutputHandler OutputHandler;

		protected delegate void WWWResponseHandler(bool success, string response, object arg);

		protected void GenerateWWWRequest(
			WWWResponseHandler completeHandler
			, object arg
			, WWWForm.WWWFormPostProgressHandler progressHandler,
			WWWForm.ProgressKind progressMethod
			, params FormData[] extraData)
		{
			if(_isBusy) return;
			_isBusy = true;

			var args = new WorkerArgs {
				ProgressMethod = progressMethod, ProgressHandler = progressHandler,
				CompleteHandler = completeHandler,
				Arg = arg, ExtraFormData = extraData
			};

			BackgroundWorker worker = new BackgroundWorker();
			worker.DoWork += Worker_DoWork;
			// A failure while building or starting the post ends the request as a failed post.
			worker.RunWorkerCompleted += (s, e) => {
				// If DoWork throws before the post starts, the form never calls back, so this is
				// the only path that clears the busy flag for such a request.
				if(e.Error != null)
					HandlePostComplete(new WWWFormPostResponse {
						Result = ResponseType.Failure, Response = e.Error.Message,
						Arg = new WWWFormPostResultArg { CompleteHandler = completeHandler, Arg = arg }
					});
			};
			worker.RunWorkerAsync(args);
		}

		void Worker_DoWork(object obj, DoWorkEventArgs e)
		{
			WorkerArgs args = e.Argument as WorkerArgs;

			WWWForm form = new WWWForm();

			// A name present in both the constant and the per-call data makes AddField throw,
			// which ends the request as a failure.
			FormData[] constantFormData = this.GetConstantFormData();
			foreach(FormData fd in constantFormData) {
				if(fd.MyType == FormData.DataType.Field)
					form.AddField(fd.Name, fd.Value);
				else if(fd.MyType == FormData.DataType.File)
					form.AddFile(fd.FilePath);
			}

			for(int i=0; i<args.ExtraFormData.Length; ++i){
				FormData fd = args.ExtraFormData[i];
				if(fd.MyType == FormData.DataType.Field)
					form.AddField(fd.Name, fd.Value);
				else if(fd.MyType == FormData.DataType.File)
					form.AddFile(fd.FilePath);
			}

			// Only per-call entries are logged: one field user=bob and one file /tmp/a.txt give
			// "Request:  user=bob /tmp/a.txt".
			if( OutputHandler != null ){
				StringBuilder sb = new StringBuilder("Request: ");
				for(int i=0; i<args.ExtraFormData.Length; ++i) {
					FormData fd = args.ExtraFormData[i];
					if(fd.MyType == FormData.DataType.Field)
						sb.Append(string.Format(" {0}={1}", fd.Name, fd.Value));
					else if(fd.MyType == FormData.DataType.File)
						sb.Append(string.Format(" {0}", fd.FilePath));
				}
				this.Output(sb.ToString());
			}

			// The caller's handler and argument travel through the form as its opaque arg and come
			// back in response.Arg for HandlePostComplete.
			WWWFormPostResultArg postArgs = new WWWFormPostResultArg();
			postArgs.CompleteHandler = args.CompleteHandler;
			postArgs.Arg = args.Arg;
			form.SendPost(
				this.ConnectionUrl
				, new WWWForm.WWWFormPostCompleteHandler(this.HandlePostComplete)
				, postArgs
				, args.ProgressHandler
				, args.ProgressMethod
				);
		}

		protected virtual FormData[] GetConstantFormData() {
			return new FormData[0];
		}

		void HandlePostComplete(WWWFormPostResponse response)
		{
			this._isBusy = false;

			WWWFormPostResultArg arg = response.Arg as WWWFormPostResultArg;
			bool success = true;
			string str = string.Empty;
			switch(response.Result) {
			// The first character is the status and the rest is the payload: "1abc" gives success
			// with "abc", logged as 3 bytes; "0denied" gives failure with "denied".
			case ResponseType.Success:
				if(response.Response.Length == 0)
					Output("Zero Response Size -- this should be impossible");
				else if(response.Response[0] != '0' && response.Response[0] != '1')
					Output(string.Format("Invalid success state: '{0}'\r\n{1}", response.Response[0], response.Response));
				else {
					success = response.Response[0] == '1';
					str = response.Response.Substring(1);
					Output(string.Format("{0}: {1}", (success ? "Success" : "Failed"), (success ? string.Concat(str.Length, " bytes") : str)));
				}
				break;
			// The payload is the downloaded file's path, and only the file's size is logged.
			case ResponseType.File:
				str = response.Response;
				Output(string.Format("Success: {0} bytes", new FileInfo(str).Length));
				break;
			case ResponseType.Failure:
				success = false;
				str = response.Response;
				Output(string.Format("Connection Error: {0}", response.Response));
				break;
			}
			if(arg.CompleteHandler != null)
				arg.CompleteHandler.Invoke(success, str, arg.Arg);
		}

		protected void Output(string message)
		{
			if(OutputHandler != null)
				OutputHandler(message);
		}

		class WorkerArgs {
			internal WWWForm.ProgressKind ProgressMethod;
			internal WWWForm.WWWFormPostProgressHandler ProgressHandler;
			internal WWWResponseHandler CompleteHandler;
			internal object Arg;
			internal FormData[] ExtraFormData;
		}

		class WWWFormPostResultArg {
			internal WWWResponseHandler CompleteHandler;
			internal object Arg;
		}


		/// <summary>
		/// The two-argument constructor makes a named field and the one-argument one a file entry;
		/// each kind fills only its own members.
		/// </summary>
		protected class FormData {
			internal DataType MyType;
			internal string Name;
			internal string Value;
			internal string FilePath;
			public FormData(string name, string value) {
				MyType = DataType.Field;
				Name = name;
				Value = value;
			}
			public FormData(string filePath) {
				MyType = DataType.File;
				FilePath = filePath;
			}
			internal enum DataType {
				Field,
				File,
			}
		}

	}

}
