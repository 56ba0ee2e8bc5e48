/*
 * Collects form fields and file paths and sends them once as a multipart/form-data POST, reporting
 * progress and the result through caller delegates. SendPost encodes every field and file header
 * up front, sums the exact body length, configures the request and starts an asynchronous chain.
 * WriteToStreamCallback writes boundaries, parts, file bytes and the trailer, then requests the
 * response. ReadHttpResponseCallback saves binary replies to a temp file or reads text replies,
 * then invokes the completion handler. AsyncWriteData carries the precomputed bytes and callbacks
 * through both steps, and _posting blocks a second SendPost until the response step ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mime;
using System.Text;

namespace CyroRix.Net {

	public class WWWForm {

		public enum ProgressKind {
			None, Write, Read
		}

		public delegate void WWWFormPostCompleteHandler(WWWFormPostResponse response);


		/// <summary>
		/// A field part has no Content-Type; its value follows the blank line as raw UTF-8 text.
		/// </summary>
		const string FieldHeaderFormat = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
		const string FileHeaderFormat = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n";

		public delegate void WWWFormPostProgressHandler(float percent, string message);

		bool _posting = false;
		bool _expectingFile = false;

		readonly Dictionary<string, string> _fields = new Dictionary<string, string>();
		readonly List<string> _files = new List<string>();

		public void AddField(string key, string value) {
			if(_fields.ContainsKey(key))
				throw new InvalidOperationException(string.Format("Field {0} already exists with value {1}", key, _fields[key]));
			_fields[key] = value;
		}

		public void AddFile(string absFilePath) {
			_files.Add(absFilePath);
		}

		public void SendPost(
			string url,
			WWWFormPostCompleteHandler completeHandler,
			object arg = null,
			WWWFormPostProgressHandler progressHandler = null,
			ProgressKind progressMethod = ProgressKind.None)
		{
			if(_posting) throw new InvalidOperationException("Multiple calls unsupported");
			_posting = true;

			// The boundary is 27 dashes plus the current tick count in hex. Each part is preceded
			// by CRLF, two dashes, the boundary and CRLF, and the trailer adds two more dashes to
			// close the body.
			string boundaryString = "---------------------------" + DateTime.Now.Ticks.ToString("x");
			byte[] boundaryBytes = Encoding.ASCII.GetBytes("\r\n--" + boundaryString + "\r\n");
			byte[] trailer = Encoding.ASCII.GetBytes("\r\n--" + boundaryString + "--\r\n");

			var calculatedFields
				= (from kvp in _fields
				select Encoding.UTF8.GetBytes(string.Format(FieldHeaderFormat, kvp.Key, kvp.Value)))
					.ToArray();

			// Files are named file0, file1 and so on by position, with only the file name, not its
			// directory, as filename and a fixed binary content type.
			var calculatedFileHeaders
				= _files
					.Select( (f, i) => Encoding.UTF8.GetBytes(string.Format(FileHeaderFormat, "file"+i, Path.GetFileName(f), "application/octet-stream")) )
					.ToArray();

			// This total must equal the bytes WriteToStreamCallback writes, because it becomes the
			// declared ContentLength. With B the boundary length, fields F1 and F2, one file
			// header H and a 1000-byte file, it is (B+F1)+(B+F2)+B+(B+H)+1000+trailer.
			long length = 0;
			foreach(var byteArr in calculatedFields) {
				length += boundaryBytes.Length + byteArr.Length;
			}

			// This extra boundary is written after the fields even when there are no files, so it
			// is always counted.
			length += boundaryBytes.Length; // boundary for first file
			foreach(var byteArr in calculatedFileHeaders) {
				length += boundaryBytes.Length + byteArr.Length;
			}

			foreach(string file in _files) {
				length += (new FileInfo(file).Length);
			}

			length += trailer.Length;

			HttpWebRequest wreq = (HttpWebRequest)WebRequest.Create(url);
			wreq.Method="POST";
			wreq.ContentType = "multipart/form-data; boundary=" + boundaryString;
			wreq.KeepAlive = false;
			wreq.Credentials = CredentialCache.DefaultCredentials;
			wreq.ContentLength = length;
			wreq.ProtocolVersion = HttpVersion.Version10;

			// Supposedly setting this false will "fix" or at least speed up the file transfer
			wreq.AllowWriteStreamBuffering = false;
			wreq.ServicePoint.ConnectionLimit = 24;

			// The longer timeouts apply only to posts with files; text-only posts keep the request
			// defaults.
			if(_files.Count != 0) {
				wreq.Timeout = 600000; // ten minute timeout, ya slow as hell
				wreq.ReadWriteTimeout = 600000;
			}

			// build the result data first and cache locally, because we don't
			// want our post data being affected if the client changes file data
			// or adds new fields before the async handlers complete

			var asyncData = new AsyncWriteData {
				BoundaryBytes = boundaryBytes,
				Trailer = trailer,
				Request = wreq,
				CalculatedFields = calculatedFields,
				CalculatedFileHeaders = calculatedFileHeaders,
				CallerArg = arg,
				ProgressMethod = progressMethod,
				ProgressHandler = progressHandler,
				CompleteHandler = completeHandler,
			};


			wreq.BeginGetRequestStream(WriteToStreamCallback, asyncData);
		}
		class AsyncWriteData {
			internal byte[] BoundaryBytes;
			internal byte[] Trailer;
			internal WebRequest Request;
			internal IEnumerable<byte[]> CalculatedFields;
			internal byte[][] CalculatedFileHeaders;
			internal string Error;
			internal object CallerArg;
			internal ProgressKind ProgressMethod;
			internal WWWFormPostProgressHandler ProgressHandler;
			internal WWWFormPostCompleteHandler CompleteHandler;
		}


		void WriteToStreamCallback(IAsyncResult a) {
			AsyncWriteData data = a.AsyncState as AsyncWriteData;

			try {
				if(data.ProgressMethod == ProgressKind.Read && data.ProgressHandler != null)
					data.ProgressHandler(0f, "Creating POST");

				int cb = 0;
				// End the operation
				using(Stream postStream = data.Request.EndGetRequestStream(a)) {
					// .NET Core's request stream has no timeouts and throws when they are set.
					if(postStream.CanTimeout) {
						postStream.ReadTimeout = 600000;
						postStream.WriteTimeout = 600000;
					}

					// The fields were encoded in SendPost; fields added since are not sent.
					foreach(byte[] byteArr in data.CalculatedFields) {
						postStream.Write(data.BoundaryBytes, 0, data.BoundaryBytes.Length);
						cb += data.BoundaryBytes.Length;
						postStream.Write(byteArr, 0, byteArr.Length);
						cb += byteArr.Length;
					}

					postStream.Write(data.BoundaryBytes, 0, data.BoundaryBytes.Length);
					cb += data.BoundaryBytes.Length;

					// Only the files counted in SendPost are sent; files added since are not.
					for(int i=0; i<data.CalculatedFileHeaders.Length; ++i) {
						// Paths are read from _files by index to pair with the precomputed
						// headers; AddFile only appends, so the indices stay aligned.
						string filePath = _files[i];
						byte[] byteArr = data.CalculatedFileHeaders[i];
						postStream.Write(data.BoundaryBytes, 0, data.BoundaryBytes.Length);
						cb += data.BoundaryBytes.Length;
						postStream.Write(byteArr, 0, byteArr.Length);
						cb += byteArr.Length;

						using(FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read)) {
							byte[] buffer = new byte[4096];
							int bytesRead = 0;
							while( (bytesRead = fs.Read(buffer, 0, buffer.Length)) != 0) {
								postStream.Write(buffer, 0, bytesRead);
								cb += bytesRead;
								postStream.Flush();
								// Write progress is bytes written so far over the declared total.
								// After 300 header bytes and one 4096-byte chunk of a
								// 1,000,000-byte body it reports about 0.0044. The file index in
								// the message is zero-based, so the first of two files shows 0/2.
								if(data.ProgressMethod == ProgressKind.Write && data.ProgressHandler != null) {
									data.ProgressHandler(cb / (float)data.Request.ContentLength, string.Format("Uploading File {0}/{1}", i, _files.Count));
								}
							}
						}
					}

					postStream.Write(data.Trailer, 0, data.Trailer.Length);
					cb += data.Trailer.Length;
					postStream.Flush();

					// at this point we've only written everything to the BUFFER
					// there may still be a lot more to transfer, so the post is
					// comparatively very fast
					if(data.ProgressMethod == ProgressKind.Write && data.ProgressHandler != null)
						data.ProgressHandler(0.99f, "Waiting for Response");
				}
			} catch(Exception ex) {
				data.Error = string.Format("Exception in WWWForm Request: {0}", ex);
			}

			// A failure while writing skips the response step and is reported to the completion
			// handler as a Failure carrying the exception text.
			if(string.IsNullOrEmpty(data.Error)) {
				if(data.ProgressMethod == ProgressKind.Read && data.ProgressHandler != null)
					data.ProgressHandler(0f, "Waiting for Response...");
				// no errors, continue to next async operation
				data.Request.BeginGetResponse(ReadHttpResponseCallback, data);
			} else {
				// caller's provided completeHandler
				if(data.CompleteHandler != null)
					data.CompleteHandler(new WWWFormPostResponse {
						Result = ResponseType.Failure, Arg = data.CallerArg, Response = data.Error
					});
			}
		}

		void ReadHttpResponseCallback(IAsyncResult a) {
			AsyncWriteData data = a.AsyncState as AsyncWriteData;
			WWWFormPostResponse realResponse = new WWWFormPostResponse {
				Result = ResponseType.Success, Arg = data.CallerArg
			};

			try {
				// EndGetResponse throws on connection failures and HTTP error statuses, which end
				// as a Failure with the exception message. The content-type match below is an
				// exact string compare, so a type carrying parameters takes the text path.
				using(WebResponse response = data.Request.EndGetResponse(a)) {
					// special-case this
					if(response.ContentType == "application/octet-stream"
						|| response.ContentType == "application/zip")
					{
						string filePath;
						try {
							// need to save the file ourselves
							string contentDisposition = response.Headers["Content-Disposition"];
							string fileName;
							// The name comes from the Content-Disposition filename if present,
							// else from the last segment of the response URI; Path.GetFileName
							// drops any directory part either way.
							if(string.IsNullOrEmpty(contentDisposition))
								fileName = Path.GetFileName(response.ResponseUri.OriginalString);
							else {
								ContentDisposition cd = new ContentDisposition(contentDisposition);
								fileName = Path.GetFileName(cd.Filename);
							}
							string tempPath = Path.GetFullPath(Path.GetTempPath());
							filePath = Path.GetFullPath(Path.Combine(tempPath, fileName));
							// The resolved path must sit directly in the temp directory, compared
							// case-insensitively with trailing separators trimmed. A name like ..
							// resolves to the temp directory's parent and ends as a Failure.
							if(!string.Equals(Path.GetDirectoryName(filePath), tempPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
								throw new IOException(string.Format("Invalid file name in response: {0}", fileName));
	
							int cb=0;
							const int blockSize = 4096;
							using(Stream stream = response.GetResponseStream()) {
								using(BinaryReader reader = new BinaryReader(stream)) {
									// File.Create overwrites an existing temp file of the same
									// name.
									using(FileStream file = File.Create(filePath)) {
										byte[] buffer = new byte[blockSize];
										int size;
										while((size = reader.Read(buffer, 0, buffer.Length)) != 0) {
											file.Write(buffer, 0, size);
											cb += size;
											// With no content length (-1) the fraction is unknown and is not reported.
											if(data.ProgressMethod == ProgressKind.Read && data.ProgressHandler != null && response.ContentLength > 0)
												data.ProgressHandler(cb / (float)response.ContentLength, "Downloading...");
										}
									}
								}
							}

							if(data.ProgressMethod == ProgressKind.Read && data.ProgressHandler != null)
								data.ProgressHandler(1f, "Done");

							// On success the payload is the saved file's full path rather than its
							// contents.
							realResponse.Result = ResponseType.File;
							realResponse.Response = filePath;
						} catch(Exception ex) {
							realResponse.Result = ResponseType.Failure;
							realResponse.Response = ex.Message;
						}
					} else {
						// collect all response text (usually should be something)
						using(Stream stream = response.GetResponseStream()) {
							using(StreamReader reader = new StreamReader(stream)) {
								realResponse.Response = reader.ReadToEnd();
							}
						}
					}
				}

			} catch(Exception ex) {
				realResponse.Result = ResponseType.Failure;
				realResponse.Response = ex.Message;
			}

			// This final report ignores ProgressMethod, so any supplied handler gets 1 "Done", and
			// file downloads in read mode get it twice.
			if(data.ProgressHandler != null)
				data.ProgressHandler(1f, "Done");
			
			// caller's provided completeHandler
			if(data.CompleteHandler != null)
				data.CompleteHandler(realResponse);

			// The flag is cleared after the handler returns, so a SendPost on this form made from
			// inside the handler still throws.
			_posting = false;
		}

	}
}
