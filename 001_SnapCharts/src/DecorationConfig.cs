/*
 * Holds a decoration as it is read from config, with trails named by string, and turns it into a
 * Decoration. FromDoc copies matching fields from a document onto an existing config, then applies
 * the optional color keys. DecorationFromConfig copies the colors and livery and resolves each
 * trail name to its short network id.
 */
using UnityEngine;

public struct DecorationConfig
{
	public Color? color1;
	public Color? color2;
	public Color? color3;
	public string normalTrail;
	public string superTrail;
	public string livery;

	public static Decoration DecorationFromConfig(DecorationConfig dconf, SBConfig sb) {
		var dec = new Decoration();
		dec.color1 = dconf.color1;
		dec.color2 = dconf.color2;
		dec.color3 = dconf.color3;
		dec.livery = dconf.livery;
		// An empty or null trail name leaves the id as the new Decoration has it; a name with no
		// matching trail config sets the id to null.
		if (!string.IsNullOrEmpty(dconf.normalTrail)) {
			var trailDef = sb.TrailFXConfigs.Get (dconf.normalTrail);
			dec.normalTrailId = trailDef != null ? (short?)trailDef.netIdShort : null;
		}

		if (!string.IsNullOrEmpty(dconf.superTrail)) {
			var trailDef = sb.TrailFXConfigs.Get (dconf.superTrail);
			dec.superTrailId = trailDef != null ? (short?)trailDef.netIdShort : null;
		}

		return dec;
	}

	public static DecorationConfig FromDoc(DecorationConfig existing, DarkConfig.DocNode doc)
	{
		// Starts from the existing values, so keys missing from the doc keep their earlier
		// settings.
		var inflated = existing;
		DarkConfig.ConfigReifier.SetFieldsOnStruct (ref inflated, doc, ConfigOptions.AllowMissingExtraKeys | ConfigOptions.AllowMissingFields);

		if (doc.ContainsKey ("extraColor1")) {
			DarkConfig.ConfigReifier.Reify (ref inflated.color1, doc ["extraColor1"]);
		}
		if (doc.ContainsKey ("extraColor2")) {
			DarkConfig.ConfigReifier.Reify (ref inflated.color2, doc ["extraColor2"]);
		}
		if (doc.ContainsKey ("extraColor3")) {
			DarkConfig.ConfigReifier.Reify (ref inflated.color3, doc ["extraColor3"]);
		}

		// The hex keys are applied after the extra keys, so when a doc has both, for example
		// extraColor1 and hexColor1, the hex value ends up in color1.
		if (doc.ContainsKey ("hexColor1")) {
			DarkConfig.ConfigReifier.Reify (ref inflated.color1, doc ["hexColor1"]);
		}
		if (doc.ContainsKey ("hexColor2")) {
			DarkConfig.ConfigReifier.Reify (ref inflated.color2, doc ["hexColor2"]);
		}
		if (doc.ContainsKey ("hexColor3")) {
			DarkConfig.ConfigReifier.Reify (ref inflated.color3, doc ["hexColor3"]);
		}

		return inflated;
	}
}
