/*
 * Enumerates inventory item error codes; None, the zero default, means no error.
 */
namespace Inventory {
	public enum InvItemError {
		None,
		// inv
		MissingCustomData,
		MissingServerId,
		MissingInvLoc,
		UnparseableInvLoc,
		UnparseableCargoIndex,
		MissingIndex,
		ExtraIndex,
		InconsistentPosition,
		NoConfig,
		EmptyItemDef
	}
}
