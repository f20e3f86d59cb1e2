/*
 * Sets up the UI example scene. It publishes itself as the static Instance that the other example
 * scripts and the tooltip helpers read, so ShowTooltip and HideTooltip need Start to have run. It
 * enables the Rewired "Menu" maps for player 0 and places both groups on one focus layer. Then it
 * gives each example button a random sprite or none.
 */
using System;
using Rewired;
using TMPro;
using UnityEngine;

public class UICoreExampleTest : MonoBehaviour
{
    public static UICoreExampleTest Instance;
    
    Player.ControllerHelper.MapHelper  rewiredMapHelper;

    public UICoreControlGroup GroupLeft;
    public UICoreControlGroup GroupRight;
    public UICoreControlGroup GroupContext;
    public GameObject ToolTip;
    public TextMeshProUGUI ToolTipText;
    public Sprite[] Sprites;

    // Use this for initialization
    void Start ()
	{
	    // A fixed seed gives the same sequence of random values on every run.
	    UnityEngine.Random.InitState(0);
	    Instance = this;
	    rewiredMapHelper = ReInput.players.GetPlayer(0).controllers.maps;
	    rewiredMapHelper.SetMapsEnabled(true, "Menu");

	    var focus = UICoreFocusManager.Instance;
	    GroupLeft.gameObject.SetActive(true);
	    focus.AddToNewLayerAndFocus(GroupLeft, false);
	    GroupRight.gameObject.SetActive(true);
	    focus.AddToExistingTopLayerAndFocus(GroupRight);
	    // Adding the right group moved focus to it, so the left group is focused again here.
	    GroupLeft.Focus();

	    foreach (var button in FindObjectsOfType<UICoreExampleButton>())
	    {
	        // About one button in four starts empty.
	        if (UnityEngine.Random.value < 0.25f)
	        {
	            button.Sprite = null;
	        }
	        else
	        {
	            button.Sprite = Sprites[UnityEngine.Random.Range(0, Sprites.Length)];
	        }
            var boundButton = button;
	        // The check reads the sprite at drag time, so a button emptied or filled later is
	        // judged by its current state.
	        button.GetComponent<UICoreControl>().IsDraggableCallback = () => boundButton.Sprite != null;
	    }


	}
	
	// Update is called once per frame
	void Update ()
	{
		
	}

    public static void ShowTooltip(string text)
    {
        Instance.ToolTipText.text = text;
        Instance.ToolTip.SetActive(true);
    }

    public static void HideTooltip()
    {
        Instance.ToolTip.SetActive(false);
    }
}
