/* This class is the base for all identifiable configs.

	Why does this not expect the value of the string ID, but just the string value?
	 Because it lets people instantiate one outside of a string/value dictionary,
	 and doing so will still have the same netId value.
*/

public abstract class NetIdentifiedConfig {

	public abstract string humanReadableID {
		get;
		set;
	}

	[ConfigAllowMissing]
	public short hashOverride;

	/// <summary>
	/// A hashOverride of 0 means unset, so 0 cannot be used as an override.
	/// </summary>
	public short netIdShort {
		get {
			// this lets us be able to avoid conflicts without changing the original key...
			if (hashOverride != 0) {
				return hashOverride;
			}

			// Fold the 32 bit hash of the name down to a 16 bit id, the same in every process.
			int longHash = humanReadableID.GetReliableHash();
			if (longHash == 0) {
				return 13911; // a hash of zero gets a fixed nonzero id
			}
			// Low and high halves XORed, then truncated to 16 bits. For example, 0x12345678 gives
			// 0x5678 ^ 0x1234 = 0x444C.
			return (short)((longHash >> 0) ^ (longHash >> 16));
		}
	}
		
	public short hash { get { return netIdShort; } }
}
