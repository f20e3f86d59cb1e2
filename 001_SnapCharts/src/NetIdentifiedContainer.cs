using DarkConfig;
using VeldeNia.Common;
using System.Collections.Generic;
using UnityEngine;

/* This class lets you build a dictionary of things keyed both by something human readable "fire"
	and by a 16 bit integer constant, like used for cross network asset identification.
*/
public class NetIdentifiedContainer<T> where T : NetIdentifiedConfig {
	public Dictionary<string, T> configsByStringId = new Dictionary<string, T>();
	public Dictionary<short, T> configsByNetId = new Dictionary<short, T>();
	private string filename;

	#region CreateFromDoc
	public static NetIdentifiedContainer<T> FromDoc(NetIdentifiedContainer<T> existing, DocNode doc) {

		if (existing == null) {
			existing = new NetIdentifiedContainer<T>();
		}

		// SetupIds must run before CreateDictById because netIdShort hashes humanReadableID.
		ConfigReifier.Reify(ref existing.configsByStringId, doc);

		SetupIds(existing.configsByStringId);
		// Set before building the net map so conflict messages name this source.
		existing.SetFilenameForErrors(doc.SourceInformation);
		CreateDictById(existing.configsByStringId, ref existing.configsByNetId, existing.filename);

		return existing;
	}

	// Enumerate configs from a different source that just a doc, so you can use a type that isn't being configged, like SkillConfig.
	public static NetIdentifiedContainer<T> FromEnumerable(NetIdentifiedContainer<T> existing, IEnumerable<T> enumerable) {

		if (existing == null) {
			existing = new NetIdentifiedContainer<T>();
		}

		if (existing.configsByStringId == null) {
			existing.configsByStringId = new Dictionary<string, T>();
		}

		if (enumerable != null) {
			// Entries are merged in: existing ones stay, and one with the same ID replaces the
			// earlier entry.
			IEnumerator<T> enumerator = enumerable.GetEnumerator();
			while (enumerator.MoveNext()) {
				existing.configsByStringId[enumerator.Current.humanReadableID] = enumerator.Current;
			}

			// Ids and the net map are rebuilt only when an enumerable was given.
			SetupIds(existing.configsByStringId);
			CreateDictById(existing.configsByStringId, ref existing.configsByNetId, existing.filename);
		}

		return existing;
	}

	public void SetFilenameForErrors(string filename) {
		this.filename = filename;
	}

	public static void SetupIds(Dictionary<string, T> configsByStringId) {
		var configEnumerator = configsByStringId.GetEnumerator();
		while (configEnumerator.MoveNext()) {
			// The dictionary key becomes the config's ID, replacing whatever it held.
			configEnumerator.Current.Value.humanReadableID = configEnumerator.Current.Key;
		}
	}
		
	// For when you don't know the original doc, construct a new dict by id from the one by string, for efficiency and no-alloc.
	public static void CreateDictById(Dictionary<string, T> configsByStringId, ref Dictionary<short, T> configsByNetId, string filenameForErrorReporting) {
		// An existing map is cleared in place rather than reallocated.
		if (configsByNetId == null) {
			configsByNetId = new Dictionary<short, T>();
		} else {
			configsByNetId.Clear();
		}

		var configEnumerator = configsByStringId.GetEnumerator();
		while (configEnumerator.MoveNext()) {
			// On a collision the entry enumerated first keeps the id, and the later one is left
			// out of the net map.
			if (configsByNetId.ContainsKey(configEnumerator.Current.Value.netIdShort)) {
				Jot.Error("Conflicting netIdHash values for two entries in", filenameForErrorReporting, ":" , configEnumerator.Current.Key, " and ", configsByNetId[configEnumerator.Current.Value.netIdShort].humanReadableID, ".", "Open the file, add a hashOverride field to the newer entry of the two, with any value between 0 and 32768 that causes this error to go away.");
				// Pauses the editor at the conflict.
				Debug.Break();
			} else {
				configsByNetId[configEnumerator.Current.Value.netIdShort] = configEnumerator.Current.Value;
			}
		}
	}
	#endregion

	/// <summary>
	/// Returns null when id is null or not found. It logs only when complainIfMissing is set.
	/// </summary>
	public T Get(string id, bool complainIfMissing = false, string extraInfo = null) {

		T value = null;
		if (id == null || !configsByStringId.TryGetValue(id, out value)) {
			if (complainIfMissing != false) {
				Jot.Error("Couldn't find", typeof(T).Name, "config named", id, ".  It should be in ", filename, ".  Extra context:", extraInfo);
				Debug.Break();
			}
		}
		return value;
	}

	public T Get(short netIdValue, bool complainIfMissing = false, string extraInfo = null) {

		T value = null;
		if (!configsByNetId.TryGetValue(netIdValue, out value)) {
			if (complainIfMissing) {
				Jot.Error("Couldn't find", typeof(T).Name, "config with netId", netIdValue, ".  It should be in ", filename, ".  Extra context:", extraInfo);
				Debug.Break();
			}
		}
		return value;
	}

    public void Remove(string id)
    {
        T config = Get(id); // THIS HAS NO COMPLAINT FLAG SET
        if (config != null)
        {
            // Both maps are cleared using the config's own ids. humanReadableID equals the string
            // key after SetupIds.
            configsByNetId.Remove(config.netIdShort);
            configsByStringId.Remove(config.humanReadableID);
        }
    }
}
