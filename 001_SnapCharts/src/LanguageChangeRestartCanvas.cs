/*
 * Holds the reference to the language-change restart menu on its canvas.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VeldeNia;

#pragma warning disable CS0109, CS0108

public class LanguageChangeRestartCanvas : MonoBehaviour
{
	public LanguageChangeRestartMenu languageChangeRestartMenu;
}
