/*
 * Wraps one GameObject's legacy UI Text, TextMeshProUGUI and TextMesh components behind a single
 * text and color pair. Assigning gameObject caches whichever of the three are present and
 * re-pushes the stored text and color to them through Force. After that, the text and color
 * setters write to every cached component, but only when the value changes. The static SetText
 * writes to an object's components directly, with no caching or change check.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

[System.Serializable]
public class MultiText {
    Text ui;
    TextMeshProUGUI tmp;
    TextMesh mesh;
    GameObject _gameObject;
    string _text = string.Empty;
    Color _color = Color.white;

    /// <summary>
    /// Pushes t and c even if they equal the stored values. It first sets each backing field to a
    /// value that must differ from the argument, so the setters' change checks pass. For text, a
    /// non-null t is preceded by null and a null t by the empty string. For color, black is
    /// preceded by white and any other color by black.
    /// </summary>
    public void Force(string t, Color c) {
        _text = t != null ? null : string.Empty;
        text = t;
        _color = c == Color.black ? Color.white : Color.black;
        color = c;
    }

    public GameObject gameObject {
        get {
            return _gameObject;
        }
        // Assigning the same object does nothing. Assigning a new one replaces all three cached
        // components, and any component type the object lacks becomes null.
        set {
            if (_gameObject != value) {
                _gameObject = value;
                if (_gameObject != null) {
                    ui = _gameObject.GetComponent<Text>();
                    tmp = _gameObject.GetComponent<TextMeshProUGUI>();
                    mesh = _gameObject.GetComponent<TextMesh>();
                    Force(_text, _color);
                } else {
                    ui = null;
                    tmp = null;
                    mesh = null;
                }
            }
        }
    }
    public Transform transform {
        get {
            return _gameObject != null ? _gameObject.transform : null;
        }
        set {
            gameObject = value.gameObject;
        }
    }

    public Color color {
        get {
            return _color;
        }
        set {
            if (_color != value) {
                _color = value;
                if (ui != null) { ui.color = _color; }
                if (tmp != null) { tmp.color = _color; }
                if (mesh != null) { mesh.color = _color; }
            }
        }
    }

    public string text {
        get {
            return _text;
        }
        set {
            // A null value is stored as null, so the getter returns null, but each component is
            // given the empty string.
            if (_text != value) {
                _text = value;
                if (_text != null) {
                    if (ui != null) { ui.text = _text; }
                    if (tmp != null) { tmp.text = _text; }
                    if (mesh != null) { mesh.text = _text; }
                } else {
                    if (ui != null) { ui.text = string.Empty; }
                    if (tmp != null) { tmp.text = string.Empty; }
                    if (mesh != null) { mesh.text = string.Empty; }
                }
            }
        }
    }

    public static void SetText(GameObject obj, string text) {
        if (obj == null) { return; }

        Text ui = obj.GetComponent<Text>();
        if (ui != null) {
            ui.text = text;
        }

        TextMeshProUGUI tmp = obj.GetComponent<TextMeshProUGUI>();
        if (tmp != null) {
            tmp.text = text;
        }

        TextMesh mesh = obj.GetComponent<TextMesh>();
        if (mesh != null) {
            mesh.text = text;
        }
    }
}
