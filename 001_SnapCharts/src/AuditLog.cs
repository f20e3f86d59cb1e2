using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using VeldeNia.Common;
using Copper;

/// <summary>
/// The audit of one player, from its start to its stop: the actions the server records for it
/// (inputs, maneuvers, inventory actions), what its client reports back (the inventory actions
/// and buff changes it applied) and how its plane's track compares with its mirror's, one line
/// each, in a file of the server's AuditMassLogger
/// (auditing/audit_TAG_ACCOUNT.csv under the persistent data path). An inventory action that the
/// client reports otherwise than the server recorded it, or that the server never recorded, is a
/// fail.
/// </summary>
public class AuditLog
{
	/// <summary>
	/// Value meaning no valid id.
	/// </summary>
	public static readonly int INVALID_ID = -1;

	const string HEADER = "unixTime,side,id,clientTime,clientChosenServerTime,action\n";

	public readonly GeneralID AccountId;
	public int FailCount;

	readonly AuditMassLogger logger;
	readonly string filename;
	/// <summary>
	/// Ids up to this one were handed out before the audit started.
	/// </summary>
	readonly int firstId;
	/// <summary>
	/// The server's inventory actions that the client has yet to report, by audit id.
	/// </summary>
	readonly Dictionary<int, IAuditAction> unreported = new Dictionary<int, IAuditAction>();

	public AuditLog(AuditMassLogger logger, GeneralID accountId, string tag, int lastId)
	{
		this.logger = logger;
		AccountId = accountId;
		firstId = lastId + 1;
		filename = string.Format("audit_{0}_{1}.csv", tag, accountId.ToBase64().Replace('/', '_').Replace('+', '-'));
	}

	public string FilePath
	{
		get { return Path.Combine(logger.BasePath, filename); }
	}

	/// <summary>
	/// The server's action under its audit id.
	/// </summary>
	public void Record(int id, IAuditAction action)
	{
		if (action is ALInvAction)
		{
			unreported[id] = action;
		}
		Write("server", id, action.ClientTime, 0f, action);
	}

	/// <summary>
	/// The client's report of the inventory action under the id; false when it is a fail.
	/// </summary>
	public bool Report(int id, ALInvAction action, float clientTime, float clientChosenServerTime)
	{
		Write("client", id, clientTime, clientChosenServerTime, action);
		IAuditAction recorded;
		bool isKnown = unreported.TryGetValue(id, out recorded);
		unreported.Remove(id);
		if (isKnown ? action.Equals(recorded) : id < firstId)
		{
			return true;
		}
		FailCount++;
		Write("fail", id, clientTime, clientChosenServerTime, recorded);
		return false;
	}

	/// <summary>
	/// A line of the audit: its start and stop, a buff change the client applied.
	/// </summary>
	public void Write(string side, int id, float clientTime, float clientChosenServerTime, object what)
	{
		// null past the file's size limit, or when it can't be written: the line is dropped
		StreamWriter writer = logger.PrepareWriterAppend(filename, HEADER);
		if (writer != null)
		{
			writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5}",
				Utils.GetUnixTime(), side, id, clientTime, clientChosenServerTime, what));
			writer.Flush();
		}
	}
}
