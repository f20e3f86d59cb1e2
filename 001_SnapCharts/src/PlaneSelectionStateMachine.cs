/*
 * Drives choosing or creating a plane. FetchingSlots moves straight to ShowingSlots, which picks a
 * slot on its own for auto-creation or a quickstart slot, or else opens the slot picker. An empty
 * slot leads on to ShowingClasses and ShowingVariants, each auto-picking or opening a picker, and
 * a chosen variant sends a create-character request and waits in RequestingCharacter until
 * OnAddPlane is called. Every exit returns to None and passes a character id, or null, to
 * ExitFlowCallback, while a null answer from the class or variant picker steps back one screen.
 * Quickstart settings are cleared once read, so they apply to one pass only.
 */
using System;
using System.Linq;
using VeldeNia.Common;

// The generic plane selection flow.
public class PlaneSelectionStateMachine : SimpleStateMachine<PlaneSelectionEnum>
{
	/// <summary>
	/// Receives an existing plane's id, a newly created plane's id, or null when the player leaves
	/// the slot screen; it is invoked without a null check, so it must be set before the flow ends.
	/// </summary>
	public Action<string> ExitFlowCallback;

	/// <summary>
	/// Set by StartAutoCreating and cleared by StartShowing; while the class id is set, the slot
	/// and class screens choose without asking the player.
	/// </summary>
	private string automaticallyCreatePlaneClassId;
	private string automaticallyCreatePlaneVariantId;

	/// <summary>
	/// Chosen in OnClassSelected and read when the variants are shown and when the create request
	/// is sent.
	/// </summary>
	private PlayerClassConfig currentlySelectedPlaneClass;

	/// <summary>
	/// Starts in None; None and RequestingCharacter get empty enter handlers.
	/// </summary>
	public PlaneSelectionStateMachine() : base(PlaneSelectionEnum.None, new PlaneSelectionEnumComparer())
	{
		AddOnEnter(PlaneSelectionEnum.FetchingSlots, OnEnterFetchingSlots);
		AddOnEnter(PlaneSelectionEnum.ShowingSlots, OnEnterShowingSlots);
		AddOnEnter(PlaneSelectionEnum.ShowingClasses, OnEnterShowingClasses);
		AddOnEnter(PlaneSelectionEnum.ShowingVariants, OnEnterShowingVariants);
		AddOnEnter(PlaneSelectionEnum.None, DoNothing);
		AddOnEnter(PlaneSelectionEnum.RequestingCharacter, DoNothing);
	}

	private void DoNothing() { }

	public bool IsIdle => CurrentState == PlaneSelectionEnum.None;

	public void StartShowing()
	{
		automaticallyCreatePlaneClassId = null;
		automaticallyCreatePlaneVariantId = null;

		if (IsIdle)
			ChangeState(PlaneSelectionEnum.FetchingSlots);
		else
			Jot.Warn("Selection machine already active, please check IsIdle first");
	}

	public void StartAutoCreating(string planeClassId)
	{
		automaticallyCreatePlaneClassId = planeClassId;
		// The variant is looked up by this id in OnEnterShowingVariants; if the class has no
		// variant with that id, the variant picker opens.
		automaticallyCreatePlaneVariantId = "default";

		if (IsIdle)
			ChangeState(PlaneSelectionEnum.FetchingSlots);
		else
			Jot.Warn("Selection machine already active, please check IsIdle first");
	}

	private void OnEnterFetchingSlots()
	{
		ChangeState(PlaneSelectionEnum.ShowingSlots);
	}

	private void OnEnterShowingSlots()
	{
		if (!string.IsNullOrEmpty(automaticallyCreatePlaneClassId))
		{
			var classId = automaticallyCreatePlaneClassId;
			var localRecord = GameClient.Instance.GetLocalPlayerRecord();
			var slots = localRecord.playerData.planes;
			
			// Starts as the empty-slot marker, so a class the player has no plane of leads to
			// creation; a plane of that class, matched case-insensitively, is selected instead,
			// and the last match wins. For class "Assault" with a plane "assault" of id "c1", the
			// flow ends with "c1" and nothing is created.
			var charIdOfSlot = "_____EMPTY_SLOT_____";

			if (slots.Count > 0)
			{
				for (var i = 0; i < slots.Count; ++i)
				{
					if (slots[i].planeClass.ToLower() == classId.ToLower())
						charIdOfSlot = slots[i].characterId;
				}
			}

			if (charIdOfSlot != null) {
				OnSlotSelected(charIdOfSlot);
				return;
			}
		}

		// Quickstart slot: "new" starts creation, "first" takes the first plane, any other value
		// matches a plane class by name. The setting is cleared before use, and when nothing
		// matches the slot picker opens.
		if (!string.IsNullOrEmpty(SBConfig.Instance.quickstart.slot)) {
			var targetSlot = SBConfig.Instance.quickstart.slot;
			SBConfig.Instance.quickstart.slot = null;
			var localRecord = GameClient.Instance.GetLocalPlayerRecord();
			var slots = localRecord.playerData.planes;
			string charIdOfSlot = null;
			if (targetSlot == "new") {
				charIdOfSlot = "_____EMPTY_SLOT_____";
			} else if (slots.Count > 0) {
				if (targetSlot == "first") {
					charIdOfSlot = slots[0].characterId;
				} else {
					for (var i = 0; i < slots.Count; ++i) {
						if (slots[i].planeClass.ToLower() == targetSlot.ToLower())
						charIdOfSlot = slots[i].characterId;
					}
				}
			}
			if (charIdOfSlot != null) {
				OnSlotSelected(charIdOfSlot);
				return;
			}
		}

		// The picker shows a back option only while the client UI is in character selection.
		var showBack = GameClient.Instance.ClientUIState == GameClient.ClientUIStateEnum.CharacterSelection;
		PlayerHud.Instance.OpenSlotSelect(OnSlotSelected, showBack);
	}

	private void OnSlotSelected(string charId)
	{
		// The marker selects creation, so a real character id must never equal it.
		if (charId == "_____EMPTY_SLOT_____")
		{
			ChangeState(PlaneSelectionEnum.ShowingClasses);
		}
		else if (charId == null)
		{
			// Null means the player left the slot picker; the flow ends without a character.
			ChangeState(PlaneSelectionEnum.None);
			ExitFlowCallback.Invoke(null);
		}
		else
		{
			ChangeState(PlaneSelectionEnum.None);
			ExitFlowCallback.Invoke(charId);
		}
	}

	private void OnEnterShowingClasses()
	{
		string planeClassId = null;

		if (!string.IsNullOrEmpty(automaticallyCreatePlaneClassId))
		{
			planeClassId = automaticallyCreatePlaneClassId;
		}

		// A quickstart plane overrides the auto-create class; an id missing from the class configs
		// falls back to the class picker.
		if (!string.IsNullOrEmpty(SBConfig.Instance.quickstart.plane)) {
			planeClassId = SBConfig.Instance.quickstart.plane;
			SBConfig.Instance.quickstart.plane = null;
		}

		if (!string.IsNullOrEmpty(planeClassId))
		{
			PlayerClassConfig config;

			if (SBConfig.Instance.GetPlayerClassConfigs().TryGetValue(planeClassId, out config))
			{
				OnClassSelected(config);
				return;
			}
		}

		PlayerHud.Instance.OpenPlaneClassSelect(OnClassSelected);
	}

	private void OnClassSelected(PlayerClassConfig classConfig)
	{
		// Null is the back choice from the class picker and returns to the slot screen.
		if (classConfig == null)
			ChangeState(PlaneSelectionEnum.ShowingSlots);
		else
		{
			Jot.Out("Selected class", classConfig.id);
			currentlySelectedPlaneClass = classConfig;
			ChangeState(PlaneSelectionEnum.ShowingVariants);
		}
	}

	private void OnEnterShowingVariants()
	{
		// Priority rises with each check: quickstart variant, then the auto-create variant, then
		// the only variant of a single-variant class.
		string wantVariant = null;

		if (!string.IsNullOrEmpty(SBConfig.Instance.quickstart.variant))
		{
			wantVariant = SBConfig.Instance.quickstart.variant;
		}

		if (!string.IsNullOrEmpty(automaticallyCreatePlaneVariantId))
		{
			wantVariant = automaticallyCreatePlaneVariantId;
		}

		if (currentlySelectedPlaneClass.variants.Length == 1)
		{
			wantVariant = currentlySelectedPlaneClass.GetDefaultVariant().id;
		}

		// Stays true when no variant was picked automatically, which opens the variant picker.
		bool autoselectFinished = true;

    if (!string.IsNullOrEmpty(wantVariant))
    {
      // The quickstart variant is cleared whenever any variant is wanted, even one that came from
      // auto-creation or a single-variant class.
      SBConfig.Instance.quickstart.variant = null;
      if (currentlySelectedPlaneClass.variants != null)
      {
        VariantConfig v = currentlySelectedPlaneClass.variants.FirstOrDefault(it => it.id == wantVariant);
        if (v != null)
        {
          autoselectFinished = false;
          OnVariantSelected(v);
        }
      }
    }

		if (autoselectFinished)
		{
			PlayerHud.Instance.OpenPlaneClassVariantSelect(currentlySelectedPlaneClass, OnVariantSelected);
		}
	}

	private void OnVariantSelected(VariantConfig variantConfig)
	{
		if (variantConfig == null)
			ChangeState(PlaneSelectionEnum.ShowingClasses);
		else
		{
			Jot.Out("Selected variant", variantConfig.id);
			// The state changes before the request goes out, so the server's answer through
			// OnAddPlane finds the machine in RequestingCharacter.
			ChangeState(PlaneSelectionEnum.RequestingCharacter);
			GameClient.Instance.LocalPeer.SendToServer(
				ChannelIndex.BaseReliable,
				GeneratedDispatcher.Pack_ServerRequestCreateCharacter(currentlySelectedPlaneClass.id, variantConfig.id)
			);
		}
	}

	// When the server sends a new character back.
	// You must wire this yourself to the API.
	public void OnAddPlane(PlaneRecord plane)
	{
		// Ends the flow whatever the current state, with the new plane's id.
		ChangeState(PlaneSelectionEnum.None);
		ExitFlowCallback.Invoke(plane.characterId);
	}
}
