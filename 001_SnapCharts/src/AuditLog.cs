using UnityEngine;
using VeldeNia.Common;
using Copper;

public class AuditLog
{
	/// <summary>
	/// Value meaning no valid id.
	/// </summary>
	public static readonly int INVALID_ID = -1;

	public AuditLog()
	{
	}
}
