// The host: it does Unity's part and no more. It bakes the config documents into the bundle the
// game reads, builds the first scene (InitLoadingSequence and the prefabs its fields name) and
// runs the frame loop until Application.Quit. Its arguments reach the game's CommandLine.
using System.IO;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        ConfigBake.Bake(Path.Combine(Application.dataPath, "Resources", "Configs"),
            Path.Combine(Application.streamingAssetsPath, "configBinary"));
        SceneBuilder.BuildFirstScene().gameObject.SetActive(true);
        FrameLoop.Run();
        return 0;
    }
}
