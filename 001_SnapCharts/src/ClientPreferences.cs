/*
 * Wraps a per-key preference cache in typed properties for controls, audio, graphics, HUD and
 * display options. Booleans are stored as 0/1 integers and enums as their integer values. Most
 * getters supply a default for a key that was never stored, and many setters apply the new value
 * at once to Unity settings or to live scene objects and singletons. The constructor must run
 * first: it does a one-time audio reset for data stored before version 2 and shrinks an oversized
 * screen on first run. Setters can find no target while a scene is still loading, so
 * TriggerSideEffects reassigns a set of properties to push the stored values into the scene later.
 */
using System;
using DarkTonic.MasterAudio;
using UnityEngine;
using TMPro;

public class ClientPreferences
{
	/// <summary>
	/// Stored as an integer through a cast, so reordering these members would change what existing
	/// stored values mean.
	/// </summary>
	public enum PlayerPlaneLevelVisibility
	{
		Never,
		HideDuringBossBattles,
		Always
	}

	/// <summary>
	/// Shared cache instance that every property reads from and writes to; it is assigned once, in
	/// the constructor.
	/// </summary>
	private PlayerPrefsCache pprefs;

	/// <summary>
	/// Written to the version key on every construction. The constructor's migration check compares
	/// against the literal 2, so the two must stay in step for that check to run only once.
	/// </summary>
	private const int s_version = 2;
	private const string s_prefsVersion = "pref-version";
	private const string s_steerPref = "pref-steering";
	private const string s_mainGunShootingPrefJoystick = "pref-maingunshooting-abs";
	private const string s_mainGunShootingPrefKeyboard = "pref-maingunshooting-rel";

	private const string s_screenshotScalePref = "pref-screenshotScale";

	private const string s_masterAudioPref = "pref-sfx-master";
	private const string s_uiAudioPref = "pref-sfx-ui";
	private const string s_gameAudioPref = "pref-sfx-game";
	private const string s_musicAudioPref = "pref-sfx-music";
	/// <summary>
	/// Raised by each of the four audio level setters after the new value is stored, passing this
	/// instance so handlers can read every current level.
	/// </summary>
	public event Action<ClientPreferences> AudioLevelsChanged;
	
	private const string s_colorblindModePref = "options_colorblind_mode";
	private const string s_hideUnitNamesPref = "options_hide_unitNames";
	private const string s_ssaoPref = "options_SSAO";
	private const string s_antiAliasing = "options_AA";
	private const string s_outlinePref = "options_Outline";
	private const string s_qualitySettingPref = "options_QualitySetting";
	private const string s_motionBlurPref = "options_MotionBlur";
    private const string s_force30fps = "options_force_30_fps";
    private const string s_autoAdjustFramerate = "options_auto_adjust_framerate";
	private const string s_damageIndicators = "options_damage_indicators";
	private const string s_alwaysShowPlayerRanks = "options_always_show_player_ranks";
	private const string s_alwaysShowPlayerPlaneLevel = "options_always_show_player_plane_level";
	private const string s_playerPlaneLevelVisibility = "options_player_plane_level_visibility";
	private const string s_usernamesInBossBattles = "options_usernames_in_boss_battles";


	private const string s_clickToTeleportToPlayers = "click_to_teleport_to_players";
	private const string s_filterChat = "options_filter_chat";
	private const string s_alwaysBoost = "options_always_boost";
	private const string s_autoEquipPref = "options_auto_equip";

	private const string s_cursorLockState = "cursor_lock_state";

	/// <summary>
	/// Both keys must be present before CurrentResolution uses the stored size instead of the live
	/// screen resolution.
	/// </summary>
	private const string s_resolutionHeightPref = "Screenmanager Resolution Height";
	private const string s_resolutionWidthPref = "Screenmanager Resolution Width";
	/// <summary>
	/// Set to 1 only by the CurrentResolution setter; HasEverSetResolution reads it.
	/// </summary>
	private const string s_hasSetResolutionPref = "has_set_resolution";

	public ClientPreferences() {
		pprefs = PlayerPrefsCache.Instance;

		// A stored version below 2 marks data from before this migration; the block resets the
		// MasterAudio mixer volume and the UI bus volume to full, then restores its master
		// settings.
		if (pprefs.GetInt(s_prefsVersion) < 2) {
			{
				if (PersistentAudioSettings.MixerVolume != null)
				{
					PersistentAudioSettings.MixerVolume = 1f;
				}

				if (PersistentAudioSettings.GetBusVolume("UI") != null)
				{
					PersistentAudioSettings.SetBusVolume("UI", 1);
				}

				PersistentAudioSettings.RestoreMasterSettings();
			}
		}
		
		// The current version is written straight after the check, so the reset above runs at most
		// once for a given set of stored data; Save flushes it along with any migrated values.
		pprefs.SetInt(s_prefsVersion, s_version);
		pprefs.Save();

		Resolution res = Screen.currentResolution;
		// Only on a run where no resolution was ever stored, a screen larger than 1920x1080 in
		// either dimension drops to 1920x1080 and keeps the current fullscreen mode. For example,
		// 2560x1440 becomes 1920x1080, and so does 1920x1200 because its height exceeds 1080. A
		// 1600x900 screen is left alone and stores nothing, so the check repeats on later
		// launches.
		if ( ! HasEverSetResolution) {
			if (res.width > 1920 || res.height > 1080) {
				Screen.SetResolution(1920, 1080, Screen.fullScreen);
				// Storing through the property also marks the resolution as set, so this clamp
				// does not repeat on later launches.
				CurrentResolution = new Resolution {
					width = 1920,
					height = 1080
				};
			}
		}
	}

	/// <summary>
	/// Some preferences don't automatically create changes. Call this function on start up to make sure
	/// they behave appropriately.
	/// </summary>
	public void TriggerSideEffects() {
		// Each self-assignment writes the current value back, so a default becomes an explicit
		// entry, and reruns the setter's side effect. QualitySetting comes before
		// AntiAliasingSamples and Shadows because SetQualityLevel applies that level's own
		// anti-aliasing and shadow settings, which would otherwise overwrite the user's choices.
		// Properties left out here, such as ColorblindMode, Force30FPS and CursorLockState, take
		// effect only when their setter is called.
		SSAO = SSAO;
		DoesShowDebugInfo = DoesShowDebugInfo;
		DoesShowHud = DoesShowHud;
		DoesShowChat = DoesShowChat;
		DoesShowRadar = DoesShowRadar;
		DoesShowDamageIndicators = DoesShowDamageIndicators;
		UsesLowerPlayerBulletAlpha = UsesLowerPlayerBulletAlpha;
		DoesShowUpgradeFX = DoesShowUpgradeFX;
		Vsync = Vsync;
		Outline = Outline;
		QualitySetting = QualitySetting;
		AntiAliasingSamples = AntiAliasingSamples;
		MotionBlur = MotionBlur;
		Shadows = Shadows;
	}

	public PreferredSteerType GetPreferredSteerType(string playerClassId) {
		// Each player class has its own key; for example, class id "scout" reads
		// "pref_steer_type_scout". The stored integer is cast to the enum without a range check.
		return (PreferredSteerType)pprefs.GetInt(string.Format("pref_steer_type_{0}", playerClassId));
	}

	public void SetPreferredSteerType(string playerClassId, PreferredSteerType val) {
		pprefs.SetInt(string.Format("pref_steer_type_{0}", playerClassId), (int)val);
	}

	public MainGunShootingType MainGunShootingJoystick
	{
		// Defaults to stored value 1 when unset, while the keyboard variant below defaults to 0.
		get { return (MainGunShootingType)pprefs.GetInt(s_mainGunShootingPrefJoystick, 1); }
		set { pprefs.SetInt(s_mainGunShootingPrefJoystick, (int)value); }
	}

	public MainGunShootingType MainGunShootingKeyboard
	{
		get { return (MainGunShootingType)pprefs.GetInt(s_mainGunShootingPrefKeyboard, 0); }
		set { pprefs.SetInt(s_mainGunShootingPrefKeyboard, (int)value); }
	}

	public SteerType Steer {
		get { return (SteerType) pprefs.GetInt(s_steerPref); }
		set { pprefs.SetInt(s_steerPref, (int) value); }
	}

	public int ScreenshotScaleIndex
	{
		// Defaults to 1; the value is stored and returned without any range check.
		get { return pprefs.GetInt(s_screenshotScalePref, 1); }
		set { pprefs.SetInt(s_screenshotScalePref, value); }
	}

	public float MasterAudio
	{
		// Returns -1 when the level was never stored, so callers can tell an unset level from a
		// chosen one; the other three audio levels use the same convention.
		get { return pprefs.GetFloat(s_masterAudioPref, -1f); }
		set
		{
			// The value is stored before the event fires, so handlers that read the properties see
			// the new level.
			pprefs.SetFloat(s_masterAudioPref, value);
			if (AudioLevelsChanged != null) { AudioLevelsChanged(this); }
		}
	}

	public float UIAudio
	{
		get { return pprefs.GetFloat(s_uiAudioPref, -1f); }
		set
		{
			pprefs.SetFloat(s_uiAudioPref, value);
			if (AudioLevelsChanged != null) { AudioLevelsChanged(this); }
		}
	}

	public float GameAudio
	{
		get { return pprefs.GetFloat(s_gameAudioPref, -1f); }
		set
		{
			pprefs.SetFloat(s_gameAudioPref, value);
			if (AudioLevelsChanged != null) { AudioLevelsChanged(this); }
		}
	}

	public float MusicAudio
	{
		get { return pprefs.GetFloat(s_musicAudioPref, -1f); }
		set
		{
			pprefs.SetFloat(s_musicAudioPref, value);
			if (AudioLevelsChanged != null) { AudioLevelsChanged(this); }
		}
	}

	public int CurrentDisplayNumber {
		// Defaults to 0; the setter only stores the number and does not move the window.
		get { return pprefs.GetInt("UnitySelectMonitor", 0); }
		set { pprefs.SetInt("UnitySelectMonitor", value); }
	}


	public bool HasEverSetResolution
	{
		// True only after the CurrentResolution setter has run at least once.
		get { return pprefs.GetInt(s_hasSetResolutionPref) == 1; }
	}

	public Resolution CurrentResolution {
		get {
			// If either dimension is missing, the live screen resolution is returned as is,
			// refresh rate included.
			if (false == (pprefs.HasKey(s_resolutionHeightPref) && pprefs.HasKey(s_resolutionWidthPref))) {
				return Screen.currentResolution;
			}

			// Built from the two stored values only, so every other field keeps its default.
			return new Resolution {
				height = pprefs.GetInt(s_resolutionHeightPref),
				width = pprefs.GetInt(s_resolutionWidthPref),
			};
		}
		set {
			// Only stores the size and does not call Screen.SetResolution; the caller applies it,
			// as the constructor does. It also marks HasEverSetResolution.
			pprefs.SetInt(s_resolutionHeightPref, value.height);
			pprefs.SetInt(s_resolutionWidthPref, value.width);
			pprefs.SetInt(s_hasSetResolutionPref, 1);
		}
	}

	public bool ColorblindMode {
		get {
			return pprefs.GetInt(s_colorblindModePref) != 0;
		}
		set {
			pprefs.SetInt(s_colorblindModePref, value ? 1 : 0);
			// There is no null check here, so GameClient.Instance and its EntHand must exist
			// whenever this is set; bullet palettes are refreshed immediately.
			GameClient.Instance.EntHand.RefreshBulletPalettes();
		}
	}

	public bool Outline {
		get {
			return pprefs.GetInt(s_outlinePref, 1) != 0;
		}
		set {
			pprefs.SetInt(s_outlinePref, value ? 1 : 0);
			// Only the first OutlineEffect the scene search finds is toggled. With none loaded,
			// the value is only stored and is applied later through TriggerSideEffects.
			var outline = GameObject.FindObjectOfType<OutlineEffect>();
			if (outline != null) {
				outline.enabled = value;
			}
		}
	}

	public int QualitySetting {
		get {
			// Defaults to 4. The value is an index into the project's quality levels and goes to
			// SetQualityLevel unchecked.
			return pprefs.GetInt(s_qualitySettingPref, 4);
		}
		set {
			pprefs.SetInt(s_qualitySettingPref, value);
			QualitySettings.SetQualityLevel(value);
		}
	}

	public bool MotionBlur {
		get {
			return pprefs.GetInt(s_motionBlurPref, 1) != 0;
		}
		set {
			pprefs.SetInt(s_motionBlurPref, value ? 1 : 0);
			// Same pattern as Outline, applied to the Kino.Motion component.
			var motionBlur = GameObject.FindObjectOfType<Kino.Motion>();
			if (motionBlur != null) {
				motionBlur.enabled = value;
			}
		}
	}

	public bool Shadows {
		get {
			return pprefs.GetInt("options_menu_shadows", 1) != 0;
		}
		set {
			pprefs.SetInt("options_menu_shadows", value ? 1 : 0);
			// On enables all shadow types and off disables shadows; there is no level in between.
			QualitySettings.shadows = value ? ShadowQuality.All : ShadowQuality.Disable;
		}
	}

	public bool SSAO {
		get {
			return pprefs.GetInt(s_ssaoPref, 1) != 0;
		}
		set {
			pprefs.SetInt(s_ssaoPref, value ? 1 : 0);
			// Same find-and-toggle pattern, applied to the SSAOPro component.
			var ssao = GameObject.FindObjectOfType<SSAOPro>();
			if (ssao != null) {
				ssao.enabled = value;
			}
		}
	}

	public bool DoesShowUnitNames {
		// Stored inverted as a hide flag: 0 or unset means names are shown, 1 means hidden.
		get { return pprefs.GetInt(s_hideUnitNamesPref, 0) == 0; }
		set { pprefs.SetInt(s_hideUnitNamesPref, value ? 0 : 1); }
	}

	public bool DoesShowHud {
		get { return pprefs.GetInt("options_show_hud", 1) != 0; }
		set {
			pprefs.SetInt("options_show_hud", value ? 1 : 0);
			// Without a HUD instance only the value is stored; TriggerSideEffects reapplies it
			// once the HUD exists.
			if (PlayerHud.Instance != null) {
				PlayerHud.Instance.EnableCornerHud(value);
			}
		}
	}
	
	public bool DoesShowHelpInstruction {
		get { return pprefs.GetInt("show_help_instruction", 1) != 0; }
		set {
			pprefs.SetInt("show_help_instruction", value ? 1 : 0);
			if (PlayerHud.Instance != null) {
				// The help instruction is active only when both this option and DoesShowHud are
				// on, as evaluated at the moment this is set.
				PlayerHud.Instance.helpInstruction.gameObject.SetActive(value && DoesShowHud);
			}
		}
	}

	public bool DoesShowDebugInfo {
		// Off by default, and unlike most flags here it is true only for a stored 1, not for any
		// nonzero value.
		get { return pprefs.GetInt("options_debug_display", 0) == 1; }
		set {
			pprefs.SetInt("options_debug_display", value ? 1 : 0);
			// SystemHud.Instance is used without a null check, so it must exist whenever this is
			// set, including from TriggerSideEffects. The three charts that follow are optional
			// and are skipped if absent.
			SystemHud.Instance.isRendering = value;
			{
				var frameTimeChart = GameObject.FindObjectOfType<SnapCharts.UpdateTimeChart>();
				if (frameTimeChart != null) {
					frameTimeChart.IsRendering = value;
				}
			}
			{
				var serverFrameTimeChart = GameObject.FindObjectOfType<ServerTimeChart>();
				if (serverFrameTimeChart != null) {
					serverFrameTimeChart.IsRendering = value;
				}
			}

			{
				if (PlayerHud.Instance != null && PlayerHud.Instance.memoryChart != null) {
					PlayerHud.Instance.memoryChart.IsRendering = value;
				}
			}
		}
	}

	public bool DoesShowChat {
		get { return pprefs.GetInt("options_show_chat", 1) != 0; }
		set {
			pprefs.SetInt("options_show_chat", value ? 1 : 0);
			// Both the panel instance and its GameObject are checked before the whole panel is
			// toggled.
			if (ChatPanel.Instance != null && ChatPanel.Instance.gameObject != null) {
				ChatPanel.Instance.gameObject.SetActive(value);
			}
		}
	}

	public bool DoesShowRadar {
		get { return pprefs.GetInt("options_show_radar", 1) != 0; }
		set {
			pprefs.SetInt("options_show_radar", value ? 1 : 0);
			if (Radar.Instance != null) {
				Radar.Instance.SetIsVisible(value);
			}
		}
	}

	public bool ClickToTeleportToPlayer {
		get { return pprefs.GetInt(s_clickToTeleportToPlayers, 0) != 0; }
		set { pprefs.SetInt(s_clickToTeleportToPlayers, value ? 1 : 0); }
	}
	
	public bool DoesShowDamageIndicators {
		// Only stored here; no object is updated, even when TriggerSideEffects reassigns it.
		get { return pprefs.GetInt(s_damageIndicators, 1) != 0; }
		set { pprefs.SetInt(s_damageIndicators, value ? 1 : 0); }
	}
	
	public bool AlwaysShowPlayerRanks {
		get { return pprefs.GetInt(s_alwaysShowPlayerRanks, 0) != 0; }
		set { pprefs.SetInt(s_alwaysShowPlayerRanks, value ? 1 : 0); }
	}
	

	public bool FilterChat {
		get { return pprefs.GetInt(s_filterChat, 1) != 0; }
		set { pprefs.SetInt(s_filterChat, value ? 1 : 0); }
	}

	public bool AlwaysBoost {
		get { return pprefs.GetInt(s_alwaysBoost, 0) != 0; }
		set { pprefs.SetInt(s_alwaysBoost, value ? 1 : 0); }
	}

	public PlayerPlaneLevelVisibility PlayerPlaneLevelVisibilityMode {
		get {
			// The legacy boolean key only chooses the default for the newer three-way key. If the
			// new key is unset, a legacy 1 gives Always and anything else gives
			// HideDuringBossBattles. Once the new key exists, the legacy value is ignored, and
			// Never can only come from the new key.
			bool showAlways = pprefs.GetInt(s_alwaysShowPlayerPlaneLevel, 0) == 1;

			return (PlayerPlaneLevelVisibility)pprefs.GetInt(s_playerPlaneLevelVisibility, !showAlways ? (int)PlayerPlaneLevelVisibility.HideDuringBossBattles : (int)PlayerPlaneLevelVisibility.Always);
		}
		set
		{
			// Deleting the legacy key on the first write completes the migration, so only the new
			// key is consulted from then on.
			pprefs.DeleteKey(s_alwaysShowPlayerPlaneLevel);
			pprefs.SetInt(s_playerPlaneLevelVisibility, (int)value);
		}
	}

	public static string PlayerPlaneLevelVisibilityName(PlayerPlaneLevelVisibility visibility)
	{
		// Maps each member to localized UI text. Any value outside the three members, such as an
		// out-of-range integer cast to the enum, throws ArgumentOutOfRangeException.
		switch (visibility)
		{
			case PlayerPlaneLevelVisibility.Never:
				return TextMachine.GetUI("options_menu_player_plane_level_visibility_never");
			case PlayerPlaneLevelVisibility.HideDuringBossBattles:
				return TextMachine.GetUI("options_menu_player_plane_level_visibility_boss");
			case PlayerPlaneLevelVisibility.Always:
				return TextMachine.GetUI("options_menu_player_plane_level_visibility_always");
			default:
				throw new ArgumentOutOfRangeException("visibility", visibility, null);
		}
	}

	public static string PlayerPlaneLevelVisibilityShortName(PlayerPlaneLevelVisibility visibility)
	{
		// Same mapping as PlayerPlaneLevelVisibilityName, using the shorter text keys.
		switch (visibility)
		{
			case PlayerPlaneLevelVisibility.Never:
				return TextMachine.GetUI("options_menu_player_plane_level_visibility_short_never");
			case PlayerPlaneLevelVisibility.HideDuringBossBattles:
				return TextMachine.GetUI("options_menu_player_plane_level_visibility_short_boss");
			case PlayerPlaneLevelVisibility.Always:
				return TextMachine.GetUI("options_menu_player_plane_level_visibility_short_always");
			default:
				throw new ArgumentOutOfRangeException("visibility", visibility, null);
		}
	}

	public bool UsesLowerPlayerBulletAlpha {
		get { return pprefs.GetInt("options_low_player_bullet_alpha", 1) != 0; }
		set {
			pprefs.SetInt("options_low_player_bullet_alpha", value ? 1 : 0);
			// Writes a static field, so the choice applies to every BulletScript at once.
			BulletScript.usesLowerPlayerAlpha = value;
		}
	}

	public bool DoesShowUpgradeFX {
		get { return pprefs.GetInt("options_show_upgrade_fx", 1) != 0; }
		set {
			pprefs.SetInt("options_show_upgrade_fx", value ? 1 : 0);
			// Writes into the shared global config object rather than a scene component, so it
			// reaches every reader of that config.
			SBConfig.Instance.GetGlobalConfig().doesShowUpgradeFX = value;
		}
	}

	public bool AutoEquip {
		// When never stored, the default comes from the global config's autoEquipInventoryDefault,
		// so players who never chose follow that config.
		get { return pprefs.GetInt(s_autoEquipPref, SBConfig.Instance.GetGlobalConfig().autoEquipInventoryDefault ? 1 : 0) != 0; }
		set { pprefs.SetInt(s_autoEquipPref, value ? 1 : 0); }
	}


	public int Vsync {
		// Stored as Unity's vSyncCount, which defaults to 1 (sync every vertical blank); 0
		// disables vsync.
		get { return pprefs.GetInt("options_vsync", 1); }
		set {
			pprefs.SetInt("options_vsync", value);
			QualitySettings.vSyncCount = value;
		}
	}

	public bool DoesShowNewsInterstitial {
		get { return pprefs.GetInt("options_show_news_interstitial", 1) != 0; }
		set { pprefs.SetInt("options_show_news_interstitial", value ? 1 : 0); }
	}

	public bool DoesShowEarlyAccessMessage {
		get { return pprefs.GetInt("options_show_early_access_message", 1) != 0; }
		set { pprefs.SetInt("options_show_early_access_message", value ? 1 : 0); }
	}

	public static bool DoesShowPreReleaseNow() {
		// Returns false unconditionally.
		return false;
	}

	public bool Force30FPS {
		get { return pprefs.GetInt(s_force30fps, 0) != 0; }
		set {
			pprefs.SetInt(s_force30fps, value ? 1 : 0);
			// Forcing targets 30 fps; otherwise the target comes from the global config's
			// clientFPS.
			Application.targetFrameRate = value ? 30 : SBConfig.Instance.GetGlobalConfig().clientFPS;
			// Unity ignores targetFrameRate while vSyncCount is above 0, so forcing 30 fps turns
			// vsync off. Turning the option off does not turn vsync back on.
			if (Vsync > 0) {
				if (value) {
					Vsync = 0;
				}
			}
			
			// The fixed physics step follows the same rate: 1/30 ≈ 0.0333 s when forced, or 1/60 ≈
			// 0.0167 s if clientFPS is 60.
			Time.fixedDeltaTime = 1.0f / (value ? 30f : SBConfig.Instance.GetGlobalConfig().clientFPS);
		}
	}
	
	public int AutoAdjustFramerate {
		get { return pprefs.GetInt(s_autoAdjustFramerate, 1); }
		set {
			// Only stored; no frame-rate logic runs here.
			pprefs.SetInt(s_autoAdjustFramerate, value);
		}
	}

	public int AntiAliasingSamples {
		// Defaults to 0 (no multisampling); Unity accepts 0, 2, 4 or 8 samples.
		get { return pprefs.GetInt(s_antiAliasing, 0); }
		set {
			pprefs.SetInt(s_antiAliasing, value);
			QualitySettings.antiAliasing = value;
		}
	}

	public int CursorLockState {
		get { return pprefs.GetInt(s_cursorLockState, 0); }
		set {
			pprefs.SetInt(s_cursorLockState, value);
			// Always confines the cursor and Never frees it. Fullscreen confines it only if the
			// window is fullscreen when this is set, so a later fullscreen toggle does not update
			// it. Any other integer is stored without changing the cursor.
			switch ((GameClient.CursorLockModes)value) {
				case GameClient.CursorLockModes.Always:
					Cursor.lockState = CursorLockMode.Confined;
					break;
				case GameClient.CursorLockModes.Never:
					Cursor.lockState = CursorLockMode.None;
					break;
				case GameClient.CursorLockModes.Fullscreen:
					if (Screen.fullScreen) {
						Cursor.lockState = CursorLockMode.Confined;
					} else {
						Cursor.lockState = CursorLockMode.None;
					}
					break;
			}
		}
	}

	public bool UsernamesInBossBattles {
		// Only stored, and off by default.
		get { return pprefs.GetInt(s_usernamesInBossBattles, 0) != 0; }
		set { pprefs.SetInt(s_usernamesInBossBattles, value ? 1 : 0); }
	}
}
