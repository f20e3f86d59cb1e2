/*
 * Defines plain data carriers for email validation results and request timings, plus string
 * constants naming two external authentication backends.
 */
using System;
using System.Net.Cache;
using System.Net.NetworkInformation;
using System.Net.Security;


namespace Allera {
	public struct EmailValidation {
		public bool IsValid;
		public int SignupTimestamp;
	}
	public struct Timing {
		public int Milliseconds;
		public bool Successful;
		public int HttpCode;
		public int Length;
		public string Path;
		public DateTime StartUtc;
	}

	public static class AuthBackends {
		public const string STEAM = "ticket_steam";
		public const string NETEASE = "ticket_netease";
	}
}
