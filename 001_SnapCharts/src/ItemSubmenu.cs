/*
 * Drives a popup menu for an item. It shows texts, a 3D preview or plane icon, and a reusable set
 * of action buttons, and routes the player's choice to that button's callback or to the cancel
 * callback. Init wires the focus events once. PrepareAndShowActionButtons and SetupAction fill the
 * buttons before ShowActionButtonsAndFocus hands focus to them. Choosing, cancelling and closing
 * clear all callbacks before running one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using PathologicalGames;
using TMPro;
using VeldeNia.Common;

public class ItemSubmenu : ListFocusManager
{

	public Text Title;
	public Text Description;
	public TextMeshProUGUI PopupText;
	public Text Description2;
	public float PlaneScale = 5f;
	public GameObject PreviewSection;

	public RectTransform IconHolder;
	public UIRenderTexture UIRenderTexture;
	public Transform PreviewRig;
	public PreviewCamera PreviewCamera;
	public Transform PreviewRoot;
	public Transform ExtraPreviewRoot;
	public RotateContinuously PreviewRotator;

	/// <summary>
	/// Pools and instances of the current preview; HidePreview destroys the instances and drops the
	/// pools.
	/// </summary>
	private SpawnPool pool;
	private SpawnPool extraPool;
	private GameObject preview;
	private GameObject extraPreview;
	/// <summary>
	/// Built by ShowPlane and torn down by HidePlane.
	/// </summary>
	private Transform planeIcon;

	public ItemActionButton actionPrefab;
	public List<ItemActionButton> Actions;
	public Action OnCancelCallback;
	public GameObject ActionSpacerRoot;
	public GameObject ActionsRoot;
	public bool PutAwayMenuOnChoose;

	/// <summary>
	/// Hides the component's transform with the RectTransform cached in Awake.
	/// </summary>
	[HideInInspector]
	public RectTransform transform;

	public GameObject InfoArea;
	[FormerlySerializedAs("PurchaseHelp")]
	public GameObject GeneralHelp;
	public GameObject ConfirmHelp;

	public bool IsOpen {
		get {
			return gameObject.activeSelf;
		}
	}

	/// <summary>
	/// True only while the menu is open and its action group holds focus.
	/// </summary>
	public bool IsFocusedWithActionButtons {
		get {
			return IsOpen && ControlGroup != null && ControlGroup.HasFocus;
		}
	}

	public void Init()
	{
		ActionsRoot.SetActive(false);
		ControlGroup = GetComponent<UICoreControlGroup>();
		// Back only puts the menu away; no callback runs.
		OnBack += PutAway;
		OnItemClick += OnButtonChoose;
		// Numbers the pre-placed buttons by their position in Actions, as AddActionButton does for
		// new ones.
		for (int i = 0; i < Actions.Count; i++)
			Actions[i].GetComponentInChildren<UICoreControl>().Setup(i, null);

		// Adds the cancel callback as it is at this moment; later SetupCancelCallback calls don't
		// change what blur runs.
		this.OnBlur += OnCancelCallback;
		this.OnClose += () =>
		{
			RunProtectedCallbackAndClear(OnCancelCallback);
			Hide();
		};
	}

	public void SetHelpTexts(string generalHelpText, string focusedConfirmHelpText)
	{
		MultiText.SetText(GeneralHelp, generalHelpText);
		MultiText.SetText(ConfirmHelp, focusedConfirmHelpText);
	}

	public void Activate(bool showInfoArea)
	{
		gameObject.SetActive(true);
		InfoArea.SetActive(showInfoArea);
	}

	public void Clear()
	{
		DeactivateAllButtons();
		ClearAllText();
		HidePreviewSection();
	}

	private void AddActionButton()
	{
		var button = Instantiate(actionPrefab, ActionsRoot.transform);
		var control = button.GetComponentInChildren<UICoreControl>();
		// Actions.Count before Add equals the new button's index.
		control.Setup(Actions.Count, null);
		Actions.Add(button);
		// Keeps the spacer after all buttons.
		ActionSpacerRoot.transform.SetAsLastSibling();
	}

	// NOTE: Button(s) are reused throughout the lifetime of the ItemSubmenu object.
	public void PrepareAndShowActionButtons(int count, bool putAwayMenuOnChoose)
	{
		PutAwayMenuOnChoose = putAwayMenuOnChoose;

		// Buttons are only added, never removed: with 3 buttons and count 5, two are added; a
		// later call with count 2 keeps all 5 and hides indexes 2 to 4.
		while (Actions.Count < count)
		{
			AddActionButton();
		}

		for (int i = 0; i < Actions.Count; i++)
		{
			var button = Actions[i];
			button.gameObject.SetActive(i < count);
		}
	}

	public void SetupAction(int index, Action actionCallback, string rightText, string leftText = "")
	{
		var button = Actions[index];
		button.LeftText.text = leftText;
		button.RightText.text = rightText;
		button.OnActionCallback = actionCallback;
	}

	public void SetupCancelCallback(Action cancelCallback)
	{
		OnCancelCallback = cancelCallback;
	}

	public void SetupActionAsCancel(int index, Action cancelCallback)
	{
		// Uses the localized cancel label and makes the same callback the one run on cancel.
		SetupAction(index, cancelCallback, TextMachine.GetUI("modal_cancel"), string.Empty);
		SetupCancelCallback(cancelCallback);
	}


	public void ShowItem(StoreProduct _product)
	{
		PreviewRotator.rotationPerSecond = PreviewRotator.rotationPerSecond.SetZ(_product.preview_rotation_speed);
		PreviewRotator.transform.localRotation = Quaternion.identity;

		if (PreviewSection != null)
		{
			PreviewSection.SetActive(true);
		}

		PreviewCamera.TargetOffset = _product.preview_target_offset;
		PreviewCamera.CameraOffset = _product.preview_camera_offset;
		PreviewCamera.Direction = _product.preview_camera_direction;
		PreviewCamera.Distance = _product.preview_distance;
		PreviewCamera.ClippingArea = _product.preview_clipping_area;
		PreviewCamera.SetFlyAroundCenter(_product.preview_fly_around_center);

		// An empty pool name gives null, and ShowPreview then skips that model.
		var spawnPool = string.IsNullOrEmpty(_product.preview_prefab_pool) ? null : PoolManager.Pools[_product.preview_prefab_pool];
		var extraSpawnPool = string.IsNullOrEmpty(_product.preview_extra_prefab_pool) ? null : PoolManager.Pools[_product.preview_extra_prefab_pool];

		ShowPreview(spawnPool, _product.preview_prefab_name, extraSpawnPool, _product.preview_extra_prefab_name, _product.preview_extra_position);

		// A timeout of zero or less leaves the preview running without restarts.
		if (_product.preview_reenable_timeout > 0)
		{
			StartCoroutine(CoroReenablePreview(_product.preview_reenable_timeout));
		}
	}

	public void ShowPlane(PlaneRecord planeRecord, PlayerClassConfig playerClassConfig, VariantConfig variantConfig,
		Decoration decoration, float scaling)
	{
		if (PreviewSection != null)
		{
			PreviewSection.SetActive(true);
		}

		// Removes any earlier preview and icon so only the plane shows.
		HidePreview();
		HidePlane();

		// Ignore passed decoration and create a new one if it doesn't contain decoration.
		Decoration realDecoration = decoration.HasDecoration
									? decoration
									: Decoration.GetPlaneOrDefaultDecoration(planeRecord, variantConfig, SBConfig.Instance);

		string art = UGUIPlaneListItem.GetArt(playerClassConfig, variantConfig);
		// With no art no icon is built, but the holder below is still shown.
		if (string.IsNullOrEmpty(art))
		{
			HidePlane();
		}
		else
		{
			planeIcon = UGUIPlaneListItem.SetupPlaneIcon(IconHolder, art, 0.5f * scaling, PlaneScale, default(Color), realDecoration, playerClassConfig.id);
		}

		if (IconHolder != null)
		{
			IconHolder.gameObject.SetActive(true);
		}
	}

	public void PutAway()
	{
		Hide();
		if (ControlGroup != null)
		{
			ControlGroup.PutAway();
		}
	}

	public void ShowActionButtonsAndFocus(bool isActionsVisible)
	{
		// Popup text and general help show while actions are hidden; actions and confirm help show
		// otherwise.
		PopupText.gameObject.SetActive(!isActionsVisible);
		ActionsRoot.SetActive(isActionsVisible);
		GeneralHelp.SetActive(!isActionsVisible);
		ConfirmHelp.SetActive(isActionsVisible);

		if (isActionsVisible)
		{
			// A focus layer is added only when focus is missing, so repeated calls don't push
			// another layer.
			if (!ControlGroup.HasFocus)
			{
				UICoreFocusManager.Instance.AddToNewLayerAndFocus(ControlGroup);
			}

			// Navigation is rebuilt because the set of active buttons may have changed.
			ControlGroup.UpdateNavigation();
		}
	}



	/// <summary>
	/// Hides the base Awake; caches the RectTransform and starting position, then starts the menu
	/// closed.
	/// </summary>
	protected new void Awake()
	{
		transform = GetComponent<RectTransform>();
		gameObject.SetActive(false);

		// Baseline for SetPositionOffset, captured under the original anchors.
		initialAnchoredPosition = transform.anchoredPosition;
	}

	private void ClearAllText()
	{
		Description.text = string.Empty;
		PopupText.text = string.Empty;
		Description2.text = string.Empty;
	}

	private void DeactivateAllButtons()
	{
		for (int i = 0; i < Actions.Count; i++)
		{
			Actions[i].gameObject.SetActive(false);
		}
	}

	private void ClearCallbacks()
	{
		for (int i = 0; i < Actions.Count; i++)
			Actions[i].OnActionCallback = null;
		OnCancelCallback = null;
	}

	private void RunProtectedCallbackAndClear(Action callback)
	{
		// Callbacks are cleared before the call, so a callback that installs new ones keeps them.
		// Exceptions are logged and not rethrown.
		this.ClearCallbacks();

		if (callback != null)
		{
			try
			{
				callback();
			}
			catch (Exception ex)
			{
				Jot.Error(ex);
			}
		}
	}

	public override void OnCoreCancel(UICoreControl obj, BaseEventData eventData)
	{
		base.OnCoreCancel(obj, eventData);
		// -1 matches no button, so OnButtonChoose runs the cancel callback.
		OnButtonChoose(-1);
	}

	public void OnButtonChoose(int idx)
	{
		// Read before the callback runs, since the callback may change PutAwayMenuOnChoose.
		var willPutAway = PutAwayMenuOnChoose;
		Action callback = OnCancelCallback;
		// An out-of-range index or a button without a callback falls back to cancel. For example,
		// idx 1 with a callback runs that callback, while idx -1 runs cancel.
		if (idx >= 0 && idx < Actions.Count && Actions[idx].OnActionCallback != null)
			callback = Actions[idx].OnActionCallback;
		RunProtectedCallbackAndClear(callback);
		if (willPutAway)
			PutAway();
	}

	private void ShowPreview(SpawnPool _pool, string _prefabName,
		SpawnPool _extraPool, string _extraPrefabName, Vector3 extraPosition)
	{
		HidePreview();
		HidePlane();

		pool = _pool;
		extraPool = _extraPool;

		// Models are instantiated inactive and switched on one frame later.
		if (pool != null && !string.IsNullOrEmpty(_prefabName))
		{
			var _prefab = pool.prefabs[_prefabName];
			preview = Instantiate(_prefab.gameObject, PreviewRoot.position, Quaternion.identity, PreviewRoot);
			preview.SetActive(false);
		}

		if (extraPool != null && !string.IsNullOrEmpty(_extraPrefabName))
		{
			var _extraPrefab = extraPool.prefabs[_extraPrefabName];
			extraPreview = Instantiate(_extraPrefab.gameObject, ExtraPreviewRoot.position + extraPosition, Quaternion.identity, ExtraPreviewRoot);
			extraPreview.SetActive(false);
		}

		PreviewRig.gameObject.SetActive(true);
		// The render texture is refreshed after the rig is switched on.
		UIRenderTexture.Refresh();

		// Coroutines need an active object; when the menu is inactive the previews stay disabled.
		if (gameObject.activeInHierarchy)
		{
			StartCoroutine(CoroActivateInNFrames(1, preview));
			StartCoroutine(CoroActivateInNFrames(1, extraPreview));
		}
	}

	private System.Collections.IEnumerator CoroActivateInNFrames(int waitFrames, GameObject go)
	{
		for (int i = 0; i < waitFrames; i++)
			yield return new WaitForEndOfFrame();
		// Null when that preview wasn't created; a destroyed Unity object also compares equal to
		// null.
		if (go != null)
			go.SetActive(true);
	}

	private Vector2 initialAnchoredPosition;

	public void SetPositionOffset(float xoffset)
	{
		// Anchors and pivot move to the left middle. Example: initial (120, 40) with offset 30
		// gives (150, 0).
		transform.pivot = transform.anchorMax = transform.anchorMin = new Vector2(0f, 0.5f);
		Vector2 newPosition = initialAnchoredPosition + new Vector2(xoffset, 0f);
		newPosition.y = 0f;
		transform.anchoredPosition = newPosition;
	}

	// Only hides stuff used by the panel.
	private void Hide()
	{
		// HidePreview, reached through this call, also stops every coroutine on this component.
		HidePreviewSection();

		if (gameObject != null)
		{
			gameObject.SetActive(false);
		}

		if (ActionsRoot != null)
		{
			ActionsRoot.SetActive(false);
		}

		if (ControlGroup != null)
		{
			// The group keeps no selected control after closing.
			ControlGroup._lastSelectedControl = null;
		}
	}

	private void HidePlane()
	{
		if (planeIcon != null)
		{
			UGUIPlaneListItem.TeardownPlaneIcon(planeIcon);
			planeIcon = null;
		}

		if (IconHolder != null)
		{
			IconHolder.gameObject.SetActive(false);
		}
	}

	private void HidePreview()
	{
		if (preview != null)
		{
			// Destroy is used because the instances came from Instantiate, not from the pool.
			Destroy(preview);
			pool = null;
			preview = null;
		}

		if (extraPreview != null)
		{
			Destroy(extraPreview);
			extraPool = null;
			extraPreview = null;
		}

		if (PreviewRig != null)
		{
			PreviewRig.gameObject.SetActive(false);
		}

		// Stops both the activation and the restart coroutines.
		StopAllCoroutines();
	}

	private void HidePreviewSection()
	{
		HidePlane();
		HidePreview();

		if (PreviewSection != null)
		{
			PreviewSection.SetActive(false);
		}
	}

	private System.Collections.IEnumerator CoroReenablePreview(float timeout)
	{
		// Waits until CoroActivateInNFrames switches the preview on.
		while (preview != null && !preview.activeInHierarchy)
		{
			yield return null;
		}
		// Each cycle waits timeout seconds, disables the preview and re-enables it at the end of
		// the frame. With timeout 3 it restarts about every 3 seconds until the preview is
		// destroyed or left inactive.
		while (preview != null && preview.activeInHierarchy)
		{
			yield return new WaitForSeconds(timeout);
			if (preview != null)
				preview.SetActive(false);
			yield return new WaitForEndOfFrame();
			if (preview != null)
				preview.SetActive(true);
			yield return new WaitForEndOfFrame();
		}
	}

}
