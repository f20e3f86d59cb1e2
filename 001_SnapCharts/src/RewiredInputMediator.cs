/*
 * Adapts Rewired player 0 to the game's IInputMediator. Properties read actions by RewiredActions
 * id, some of them merging a primary and a fallback action. Reads with nonzero input call
 * UpdateSources, which stores the controller type that produced the input in PlayerPrefsCache and
 * raises CurrentControllerChanged when it differs from the stored type. Chill, ReturnHome and
 * Teleport fire on button release and can be held true by latches. UpdateLatches accumulates those
 * latches until ResetLatches clears them. The remaining methods build display text for bindings
 * and check whether actions are bound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rewired;
using UnityEngine;

internal class RewiredInputMediator : IInputMediator
{
    /// <summary>
    /// Raised with the new controller type only when UpdateSources records a change, and may be
    /// null.
    /// </summary>
    public Action<ControllerType> CurrentControllerChanged;

    /// <summary>
    /// Keeps a released-button action reading true across frames until ResetLatches.
    /// </summary>
    private bool latchTeleport;
    private bool latchChill;
    private bool latchReturnHome;

    private Rewired.Player _player
    {
        get; set;
    }

    public RewiredInputMediator()
    {
        // Player 0 is fixed at construction, and every query goes to it.
        this._player = ReInput.players.GetPlayer(0);
    }

    /// <summary>
    /// Keeps whichever value has the larger magnitude, and ties go to b. Example: a = -0.8 and b =
    /// 0.5 return -0.8.
    /// </summary>
    private float Coalesce(float a, float b)
    {
        if (Mathf.Abs(a) > Mathf.Abs(b))
        {
            return a;
        }
        return b;
    }

    public float Turn
    {
        get
        {
            var p = this._player;
            var a = p.GetAxisRaw(RewiredActions.Default_Move_Horizontal);
            var b = p.GetAxisRaw(RewiredActions.Default_Move_Horizontal_Fallback);
            // Controller tracking is keyed to the primary action, even when the fallback supplied
            // the value.
            a = Coalesce(a, b);
            if (a != 0.0f)
            {
                UpdateSources(RewiredActions.Default_Move_Horizontal);
            }
			return a;
        }
    }

	public Vector2 WorldAim
	{
		get
		{
			var p = this._player;
			// x comes from the vertical aim action and y from the horizontal one, both read with
			// GetAxis rather than GetAxisRaw.
			var v = new Vector2(
				p.GetAxis(RewiredActions.Default_Aim_Vertical),
				p.GetAxis(RewiredActions.Default_Aim_Horizontal));
			// Only one action's source is recorded, and the vertical one is checked first.
			if (v.x != 0.0f)
			{
				UpdateSources(RewiredActions.Default_Aim_Vertical);
			}
			else if (v.y != 0.0f)
			{
				UpdateSources(RewiredActions.Default_Aim_Horizontal);
			}

			return v;
		}
	}

    public Vector2 WorldLean
    {
        get
        {
            var p = this._player;
            var v = new Vector2(
                p.GetAxis(RewiredActions.Default_Move_Vertical),
                p.GetAxis(RewiredActions.Default_Move_Horizontal));
            if (v.x != 0.0f)
            {
                UpdateSources(RewiredActions.Default_Move_Vertical);
            }
            else if (v.y != 0.0f)
            {
                UpdateSources(RewiredActions.Default_Move_Horizontal);
            }

            return v;
        }
    }

    public bool Boost
    {
        get
        {
			bool btn = this._player.GetButton(RewiredActions.Default_Engine_Action) ||
				this._player.GetButton(RewiredActions.Default_Engine_Action_Fallback);

            // Outside QuickPlay, the AlwaysBoost preference inverts the button, so with
            // AlwaysBoost on, boost is active while the button is not held. In QuickPlay, or with
            // no GameClient, the raw button is used. Boost never updates the controller source.
            if (GameClient.Instance != null)
            {
                if (GameClient.Instance.ConnectedServerRole == ServerRole.QuickPlay)
                {
                    return btn;
                }
                else
                {
                    return (GameClient.Instance.Preferences.AlwaysBoost && !btn) || (!GameClient.Instance.Preferences.AlwaysBoost && btn);
                }
            }

		    return btn;
        }
    }

    public bool Fire
    {
        get
        {
            var btn = this._player.GetButton(RewiredActions.Default_Fire);
            if (btn)
            {
                UpdateSources(RewiredActions.Default_Fire);
            }
            return btn;
        }
    }

    public void ResetLatches()
    {
        latchChill = false;
        latchReturnHome = false;
        latchTeleport = false;
    }

    /// <summary>
    /// Call this each frame to OR the current release into each latch. The getters also read the
    /// latches, so a latch that is set stays set until ResetLatches.
    /// </summary>
    public void UpdateLatches()
    {
        latchChill = latchChill || Chill;
        latchReturnHome = latchReturnHome || ReturnHome;
        latchTeleport = latchTeleport || Teleport;
    }

    /// <summary>
    /// Forces Teleport to read true until the next ResetLatches.
    /// </summary>
    public void SetTeleportLatch()
    {
        latchTeleport = true;
    }

    public bool SecondaryFire
    {
        get { return this._player.GetButton(RewiredActions.Default_Secondary_Fire); }
    }

    public bool Maneuver
    {
        get
        {
            return this._player.GetButton(RewiredActions.Default_Armor_Action) ||
                this._player.GetButton(RewiredActions.Default_Armor_Action_Fallback);
        }
    }

    public bool Chill
    {
        // True only on the frame the button is released, unless latched.
        get { return this._player.GetButtonUp(RewiredActions.Default_Chill) || latchChill; }
    }

    public bool ReturnHome
    {
        get { return this._player.GetButtonUp(RewiredActions.Default_Return_Home) || latchReturnHome; }
    }

    public bool Teleport
    {
        get { return this._player.GetButtonUp(RewiredActions.Default_Teleport) || latchTeleport; }
    }

    public bool QuickHeal
    {
        // True only on the frame the button is pressed.
        get { return this._player.GetButtonDown(RewiredActions.Default_Quick_Heal); }
    }

    /// <summary>
    /// Describes the first button map for the action, or gives the "none" description if there is
    /// none.
    /// </summary>
    public string GetKeyDescriptionForAction(int rewiredActionID)
    {
        var excludeDefaultMaps = false;
        var map = this._player.controllers.maps.GetFirstButtonMapWithAction(rewiredActionID, excludeDefaultMaps);
        return TextMachine.GetControlDescription(map != null ? map.elementIdentifierName : "none");
    }

    /// <summary>
    /// Searches in widening passes and returns the first pass that finds any axis or button map.
    /// The passes are the preferred controller with excludeDefaultMaps true, then with it false,
    /// then every other controller type in enum order with it false. If all passes fail, it returns
    /// a Custom-type entry whose negative description is the "none" text and whose positive
    /// description is null.
    /// </summary>
    public InputActionInformation GetPreferredKeyDescriptionForAction(ControllerType preferredControllerType, int rewiredActionID, bool isAxis)
    {
        var excludeDefaultMaps = true;
        InputActionInformation info = default(InputActionInformation);
        IEnumerable<ActionElementMap> maps = this._player.controllers.maps.AxisMapsWithAction(preferredControllerType, rewiredActionID, excludeDefaultMaps).
            Concat(this._player.controllers.maps.ButtonMapsWithAction(preferredControllerType, rewiredActionID, excludeDefaultMaps));
        if (GetPreferredKeyDescriptionForAction_TryToExtractInfo(preferredControllerType, maps, isAxis, ref info))
        {
            return info;
        }
        excludeDefaultMaps = false;
        maps = this._player.controllers.maps.AxisMapsWithAction(preferredControllerType, rewiredActionID, excludeDefaultMaps).
            Concat(this._player.controllers.maps.ButtonMapsWithAction(preferredControllerType, rewiredActionID, excludeDefaultMaps));
        if (GetPreferredKeyDescriptionForAction_TryToExtractInfo(preferredControllerType, maps, isAxis, ref info))
        {
            return info;
        }
        foreach (ControllerType type in Enum.GetValues(typeof(ControllerType)))
        {
            if (preferredControllerType == type)
            {
                continue;
            }
            maps = this._player.controllers.maps.AxisMapsWithAction(type, rewiredActionID, excludeDefaultMaps).
                Concat(this._player.controllers.maps.ButtonMapsWithAction(type, rewiredActionID, excludeDefaultMaps));
            if (GetPreferredKeyDescriptionForAction_TryToExtractInfo(type, maps, isAxis, ref info))
            {
                return info;
            }
        }

        return new InputActionInformation()
        {
            actionId = rewiredActionID,
            isAxis = false,
            controllerType = ControllerType.Custom,
            descNegative = TextMachine.GetControlDescription("none"),
            descPositive = null
        };
    }

    /// <summary>
    /// Returns true if maps had at least one entry. Each map writes its description to the negative
    /// or positive slot according to its axis contribution, so when several maps share a pole the
    /// last one wins. isAxis is copied from the caller, not read from the map.
    /// </summary>
    private bool GetPreferredKeyDescriptionForAction_TryToExtractInfo(ControllerType type, IEnumerable<ActionElementMap> maps, bool isAxis, ref InputActionInformation info)
    {
        bool flag = false;
        foreach (ActionElementMap map in maps)
        {
            flag = true;
            info.actionId = map.actionId;
            info.controllerType = type;
            info.isAxis = isAxis;
            string desc = TextMachine.GetControlDescription(map.elementIdentifierName);
            if (map.axisContribution == Pole.Negative)
            {
                info.descNegative = desc;
            }
            else
            {
                info.descPositive = desc;
            }
        }

        return flag;
    }

    public bool GetActionUp(int actionID)
    {
        return this._player.GetButtonUp(actionID);
    }

    public bool GetAction(int actionID)
    {
        return this._player.GetButton(actionID);
    }

    public float GetActionAxisRaw(int actionID)
    {
        return this._player.GetAxisRaw(actionID);
    }

    private static readonly string s_controllerPref = "last-controller";

    public ControllerType GetCurrentController()
    {
        // Last controller type recorded by UpdateSources, falling back to enum value 0 when
        // nothing is stored.
        return (ControllerType)PlayerPrefsCache.Instance.GetInt(RewiredInputMediator.s_controllerPref, 0);
    }

    /// <summary>
    /// Stores the first current input source whose controller type differs from the stored one,
    /// notifies listeners and stops. If every source matches, nothing changes.
    /// </summary>
    private void UpdateSources(int sourcedAction)
    {
        var sources = this._player.GetCurrentInputSources(sourcedAction);
        var currentController = GetCurrentController();
        for (int i = 0; i < sources.Count; i++)
        {
            var source = sources[i].controllerType;
            if (source != currentController)
            {
                PlayerPrefsCache.Instance.SetInt(s_controllerPref, (int)source);
                if (this.CurrentControllerChanged != null)
                {
                    this.CurrentControllerChanged(source);
                }
                break;
            }
        }
    }

    /// <summary>
    /// True if any matching button map has a KeyCode other than None. A null result counts as
    /// unbound.
    /// </summary>
    public bool IsBound(int rewiredActionID)
    {
        var buttons = this._player.controllers.maps.ButtonMapsWithAction(rewiredActionID, true);
        if (buttons == null)
        {
            return false;
        }
        foreach (var button in buttons)
        {
            if (button.keyCode != KeyCode.None)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only keyboard bindings can qualify. The first mapped button with a real key decides:
    /// function, lock, modifier, navigation and system keys return false, and any other key returns
    /// true. Example: a binding on F5 gives false, and one on T gives true.
    /// </summary>
    public bool IsTextInputKey(ControllerType controllerType, int rewiredActionID)
    {
        if (controllerType != ControllerType.Keyboard)
        {
            return false;
        }

        var buttons = this._player.controllers.maps.ButtonMapsWithAction(controllerType, rewiredActionID, true);
        if (buttons == null)
        {
            return false;
        }

        foreach (var button in buttons)
        {
            if (button.keyboardKeyCode == KeyboardKeyCode.None)
            {
                continue;
            }

            switch (button.keyboardKeyCode)
            {
                case KeyboardKeyCode.F1:
                case KeyboardKeyCode.F2:
                case KeyboardKeyCode.F3:
                case KeyboardKeyCode.F4:
                case KeyboardKeyCode.F5:
                case KeyboardKeyCode.F6:
                case KeyboardKeyCode.F7:
                case KeyboardKeyCode.F8:
                case KeyboardKeyCode.F9:
                case KeyboardKeyCode.F10:
                case KeyboardKeyCode.F11:
                case KeyboardKeyCode.F12:
                case KeyboardKeyCode.F13:
                case KeyboardKeyCode.F14:
                case KeyboardKeyCode.F15:
                case KeyboardKeyCode.Home:
                case KeyboardKeyCode.PageUp:
                case KeyboardKeyCode.PageDown:
                case KeyboardKeyCode.CapsLock:
                case KeyboardKeyCode.Numlock:
                case KeyboardKeyCode.ScrollLock:
                case KeyboardKeyCode.RightControl:
                case KeyboardKeyCode.LeftControl:
                case KeyboardKeyCode.RightAlt:
                case KeyboardKeyCode.LeftAlt:
                case KeyboardKeyCode.AltGr:
                case KeyboardKeyCode.Help:
                case KeyboardKeyCode.Print:
                case KeyboardKeyCode.SysReq:
                case KeyboardKeyCode.Break:
                case KeyboardKeyCode.Pause:
                case KeyboardKeyCode.Escape:
                    return false;
            }

            return true;
        }

        return false;
    }
}
