/*
 * Collects per-second network and tally statistics and shows a debug line with the client build
 * and ping. Update logs frame time on every frame. When the "systemHudStats" option is enabled and
 * the timer created in Start fires, Update moves the counters for the fixed network keys and for
 * every tally key containing ':' into Stats history, then resets them. If rendering is off, the
 * text fields are blanked; otherwise ClientDisplay writes the build and ping. Other helpers format
 * those stats, store an error string and unknown-unit ages, and toggle hitbox viewers, and Awake
 * publishes the instance through Instance.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Text;
using Copper;
using ShortIdExtensions;

#pragma warning disable 618

public class SystemHud : MonoBehaviour {
	const string KEY_FRAME_TIME		= "frameTime";
	const string KEY_PACKETS_OUT	= "packetsOut";
	const string KEY_PACKETS_IN		= "packetsIn";
	const string KEY_UPDATE_BYTES_OUT = "updateBytesOut";
	const string KEY_UPDATE_BYTES_IN  = "updateBytesIn";
	const string KEY_RELAY_UPDATE_BYTES_OUT = "relayBytesOut";
	string	_unknownUnits = string.Empty;
	/// <summary>
	/// LogInfo fills this dictionary, and the last value written for a key wins.
	/// </summary>
	Dictionary<string,string>	_info;
	static SystemHud	_instance;

	public bool isRendering = true;
	public Font	hudFont;
	public bool showingHitBoxes = false;
	
	public Text textField;
	public Text auditsField;
	
	Timer _statsTimer;
	string _currentError;
	/// <summary>
	/// nextSeq increments this counter.
	/// </summary>
	int seq;

    void Awake()
	{
		_instance = this;
	}

	void Start () {
		_info = new Dictionary<string, string>();
		// The tallies are reset on each tick of this timer, so with a one-second period each
		// logged value is a count per second, which matches the "/s" labels.
		_statsTimer = new Timer(1f);
		_currentError = "net: ok";
        if (auditsField != null)
        {
            auditsField.enabled = false;
        }
	}
	
	void Update() {
		// Frame time is logged on every frame, even when the HUD does not render.
		Stats.logByName(KEY_FRAME_TIME, Time.deltaTime);

        // Stats reset
        if (SBConfig.Instance.knownAllocs.IsEnabled("systemHudStats") && _statsTimer.update(Time.deltaTime)) {
            _logAndReset(KEY_PACKETS_OUT);
            _logAndReset(KEY_PACKETS_IN);
            _logAndReset(KEY_UPDATE_BYTES_IN);
            _logAndReset(KEY_UPDATE_BYTES_OUT);
            _logAndReset(KEY_RELAY_UPDATE_BYTES_OUT);

			// Gather the rest of the keys...
			s_tallyKeys.Clear();
			Tally.getKeys(s_tallyKeys);
			for (int i = 0; i < s_tallyKeys.Count; i++) {
				// Only keys with ':' are taken here; none of the five fixed keys contain one, so
				// none of them is logged twice.
				if (s_tallyKeys[i].Contains(":")) {
					_logAndReset(s_tallyKeys[i]);
				}
			}


        }

		// The stats gathering above still runs when nothing is drawn.
		if (!isRendering || !GlobalConfig.doesRender)
		{
			// auditsField is optional, as in Start.
			if (auditsField != null) auditsField.text = string.Empty;
			textField.text = string.Empty;
			return;
		}
		ClientDisplay();
	}

	public static SystemHud Instance
	{
		get { return _instance; }
	}

	void PureServerDisplay() {
		if (!GlobalConfig.doesRender) return;

		PlayerHud.Instance.chartsParent.SetActive(true);

		StringBuilder buffer = new StringBuilder();
		buffer.Append(
			"Pure Server, build " + GameVersion.buildNumber() + ", protocol 319");
		buffer.Append("\n");
		// Adding 0.5 before truncating rounds non-negative averages half up: 3.4 becomes 3 and 3.5
		// becomes 4.
		int packetsOut = (int)(0.5f + Stats.get(KEY_PACKETS_OUT).average());
		int packetsIn = (int)(0.5f + Stats.get(KEY_PACKETS_IN).average());
		// {0,4} right-aligns each number in four characters so the columns stay still as the
		// values change.
		buffer.Append(string.Format("Packets in {0,4}/s   out {1,4}/s",packetsIn, packetsOut));
		int updBytesIn = (int)(0.5f + Stats.get(KEY_UPDATE_BYTES_IN).average());
		int updBytesOut = (int)(0.5f + Stats.get(KEY_UPDATE_BYTES_OUT).average());
		int relayBytesOut = (int)(0.5f + Stats.get(KEY_RELAY_UPDATE_BYTES_OUT).average());
		buffer.Append(string.Format("Bytes in {0,4}/s   out {1,4}/s     Relay out {2,4}/s",
			updBytesIn, updBytesOut, relayBytesOut));
		buffer.Append("\n");
		buffer.Append(string.Format("Active players {0,2}  AI units {1,5}  Active AI {2,3}",
			GameServer.Instance.countPlayers(), GameServer.Instance.NumAIUnits(), GameServer.Instance.ActiveAIUnitCount));
		buffer.Append("\n");
		textField.text = buffer.ToString();
	}

	void ClientDisplay() {
		StringBuilder buf = new StringBuilder();

		buf.AppendFormat("Client Build {0}", GameVersion.buildNumber());
		if(GameClient.Instance.LocalPeer != null && GameClient.Instance.LocalPeer.IsConnected) {
			TimeSync ts = GameClient.Instance.LocalPeer.TimeSync;
			float ping = (float)ts.ServerPing();
			// ServerPing is treated as seconds, so 0.0456 is shown as 46ms.
			buf.AppendFormat(", Ping: {0,3}ms", Mathf.RoundToInt(ping * 1000)); 
		}

		
		textField.text = buf.ToString ();
	}

	string NetStats() {
		int packetsOut = (int)(0.5f + Stats.get(KEY_PACKETS_OUT).average());
		int packetsIn = (int)(0.5f + Stats.get(KEY_PACKETS_IN).average());
		string result = "Network in " + packetsIn + " pack/s, out " + packetsOut + " pack/s, ";							
		return result;
	}

	string Times() {
		Stats frame = Stats.get(KEY_FRAME_TIME);
		// fps comes from the latest frame only, while milliseconds use the median; a last frame of
		// 0.016s gives (int)(62.5 + 0.5) = 63.
		int fps = (int)(0.5f + (1f / frame.last()));
		int frameMilliseconds = (int)(0.5f + frame.median() * 1000);
		string result = _currentError + ", median frame time " + frameMilliseconds + "ms current fps "
			+ fps;
		return result;	
	}

	string Customization() {
		return "Select plane tuning options from the buttons below.\nTuning takes effect when plane respawns.";
	}	
	
	string Flying() {
		return "Steer with joystick or A/D keys. Fire with button 1 or Ctrl.\n"
			+ "Deploy gas with button 2 or Alt. Speed boost with button 3 or Cmd.";
	}
	
	string Teams() {
		return "Blue units are human players on your team. Green units are your allies.\n" +
			"Red units are your enemies. Shoot them down!";
	}

	void _logAndReset(string key) {
		// The tally accumulated since the last tick becomes one Stats sample, and zeroing it
		// starts the next interval.
		Stats.logByName(key, Tally.get(key));
		Tally.reset(key);
	}

	public void LogInfo(string key, string value) {
		_info[key] = value;
	}

	public void DisplayError(string error) {
		_currentError = error;
	}
	
	public void TrackUnknowns(Dictionary<int,float> unknownUnits) {
		_unknownUnits = "";
		foreach(KeyValuePair<int,float> kv in unknownUnits)
		{
			// kv.Value is a timeSinceLevelLoad stamp, and the age is truncated: 20.2 - 12.7 gives
			// 7s.
			int secondsSinceLevelLoad = (int) (Time.timeSinceLevelLoad - kv.Value);
			_unknownUnits += kv.Key.DumpId() + ":" + secondsSinceLevelLoad + "s ";
		}
	}

	string nextSeq() {
		++seq;
		// This yields "1 ", "2 " and so on, with a trailing space.
		return "" + seq + " ";
	}
	
	public void ToggleHitboxDebug() {
		// Viewers are found at toggle time, so viewers created later do not follow the current
		// flag.
		HitboxViewer[] views = FindObjectsOfType<HitboxViewer>();
		if (showingHitBoxes) {
			showingHitBoxes = false;
			// remove hitbox displays
			foreach (HitboxViewer v in views) {
				v.Deactivate();
			}
		}
		else {
			showingHitBoxes = true;
			foreach(HitboxViewer v in views) {
				v.Activate();
			}
		}
	}

	static List<string> s_tallyKeys = new List<string>(); 

}
