/*
 * Outcome of one form post: result kind, payload text and caller's argument.
 */
namespace CyroRix.Net {
	public class WWWFormPostResponse {
		public ResponseType Result;
		public string Response;
		public object Arg;
	}

	public enum ResponseType {
		Success, Failure, File
	}

}
