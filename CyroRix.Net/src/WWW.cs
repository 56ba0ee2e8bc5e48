/*
 * Fetches a URL on a background worker as soon as a WWW is constructed and hands the body, read as
 * UTF-8, to the callback in a WWWResponseData. DoWork makes the request and packs success, text
 * and callback into a tuple as its result. RunWorkerCompleted unpacks that tuple and calls the
 * callback.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;

namespace CyroRix.Net {

	public class WWW {

		BackgroundWorker _worker;

		internal WWW(string url, WWWResponseHandler responseCallback) {
			_worker = new BackgroundWorker();
			_worker.DoWork += Worker_DoWork;
			_worker.RunWorkerCompleted += Worker_RunWorkerCompleted;

			// The URL and callback reach DoWork through the worker's single argument.
			_worker.RunWorkerAsync(new Tuple<string, WWWResponseHandler>(url, responseCallback));
		}

		void Worker_DoWork(object obj, DoWorkEventArgs eventArgs)
		{
			Tuple<string, WWWResponseHandler> args = eventArgs.Argument as Tuple<string, WWWResponseHandler>;
			string url = args.Item1;
			WWWResponseHandler responseCallback = args.Item2;

			bool success = false;
			string output = string.Empty;
			try
			{
				Encoding e = Encoding.GetEncoding("utf-8");

				WebRequest request = WebRequest.Create(url);
				using (WebResponse response = request.GetResponse()) {
					using (Stream responseStream = response.GetResponseStream()){
						using(StreamReader reader = new StreamReader(responseStream, e)) {
							output = reader.ReadToEnd();
						}
					}
				}

				success = true;
			} catch(Exception exception)  {
				output = exception.ToString();
			}

			eventArgs.Result = new Tuple<bool, string, WWWResponseHandler>(success, output, responseCallback);
		}

		void Worker_RunWorkerCompleted(object obj, RunWorkerCompletedEventArgs eventArgs) {
			Tuple<bool, string, WWWResponseHandler> result = eventArgs.Result as Tuple<bool, string, WWWResponseHandler>;
			bool success = result.Item1;
			string output = result.Item2;
			WWWResponseHandler responseCallback = result.Item3;

			responseCallback(new WWWResponseData {
				Success = success, Output = output
			});
		}


		internal delegate void WWWResponseHandler(WWWResponseData output);

	}
	public class WWWResponseData {
		public bool Success;
		public string Output;
	}

}
