/*
 * Unity component that loads the scene named by a stored scene path, either on Start when
 * auto-change is set or on demand, and can look up that path's build index.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine;


public class ScenePicker : MonoBehaviour
{
    [SerializeField]
    public bool _autoChange = false;
    [SerializeField]
    public string _scenePath;


    public ScenePicker()
    { }
    public void Start()
    {
        if (_autoChange)
        {
            ChangeToSelectedScene();
        }
    }
    public void ChangeToSelectedScene()
    {
        // For "Assets/Scenes/Main.unity", the last slash is at 13 and the first dot at 18, so the
        // name is the 4 characters from 14: "Main".
        int max = _scenePath.LastIndexOf('/') + 1;
        string sceneName = _scenePath.Substring(max, _scenePath.IndexOf('.') - max);
        SceneManager.LoadScene(sceneName);
    }
    public int GetSceneIndex()
    {
        return SceneUtility.GetBuildIndexByScenePath(_scenePath);
    }
}
