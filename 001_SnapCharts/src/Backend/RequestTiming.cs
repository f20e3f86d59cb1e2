/*
 * Holds one request's endpoint, UTC start, and worker and main-thread durations.
 */
namespace Backend {
	public struct RequestTiming {
		public System.DateTime StartTimeUtc;
		public string ApiEndpoint;
		public int WorkerRequestMs;
		public int MainThreadRequestMs;
	}
}
