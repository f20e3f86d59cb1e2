/*
 * Keeps timestamped inputs and two lists of audit actions, each list with an int cursor that
 * starts at zero.
 */
using System.Collections.Generic;

	public struct TimestampedInput
	{
		public IAuditAction Input;
		public float ClientTime;
		public float ClientChosenServerTime;
		
		public override string ToString()
		{
			// A ClientTime of 2.5 and a ClientChosenServerTime of 3 print as "[C:2.500 S:3.000] "
			// followed by the input's text.
			return string.Format( "[C:{0:0.000} S:{1:0.000}] {2}", ClientTime, ClientChosenServerTime, Input );
		}
	}

	public class AuditReport
	{
		public readonly List<TimestampedInput> playerInputHistory = new List<TimestampedInput>( 200 );
		public readonly List<IAuditAction> playerAuditHistory = new List<IAuditAction>( 200 );
        public readonly List<IAuditAction> mirrorAuditHistory = new List<IAuditAction>(200);

		public int playerInputHistoryAuditIndex = 0;
		public int playerAuditHistoryAuditIndex = 0;
		public int mirrorAuditHistoryAuditIndex = 0;
	}
