using System;
using System.Collections.Generic;
using System.Text;
using Copper;

/// <summary>
/// Remembers the connection problems of this session (failed connects, disconnects) so that an
/// error report can carry them; NetworkName names the account service the client talks to.
/// </summary>
public static class NetworkProblemReporter
{
	struct Problem
	{
		public DateTime TimeUtc;
		public string Host;
		public string Text;
		public bool IsError;
	}

	static readonly List<Problem> s_problems = new List<Problem>();

	public static string NetworkName { get; set; }

	public static bool IsAnyReportPresent
	{
		get { return s_problems.Count > 0; }
	}

	/// <summary>
	/// host may be null when the problem came before any server was known.
	/// </summary>
	public static void Report( RegisteredHost host, string problem, bool isError )
	{
		s_problems.Add( new Problem {
			TimeUtc = DateTime.UtcNow,
			Host = host == null ? "no host" : host.ToString(),
			Text = problem,
			IsError = isError,
		} );
	}

	/// <summary>
	/// One line per problem, oldest first.
	/// </summary>
	public static string RenderReport()
	{
		var sb = new StringBuilder();
		foreach( var p in s_problems ) {
			sb.AppendFormat( "{0:yyyy-MM-dd HH:mm:ss} {1} {2}: {3}", p.TimeUtc, p.IsError ? "ERROR" : "info", p.Host, p.Text );
			sb.AppendLine();
		}
		return sb.ToString();
	}
}
