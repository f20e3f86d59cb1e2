/*
 * Config shapes for map art with its shadow and scale, and quest enemy limits.
 */
using DarkConfig;

public class ArtConfig {
    public string art;
    public string shadow;
    public float baseScale;
}

public class IslandQuestEnemyConfig
{
    public int minlevel;
    public int maxlevel;
    public float maxdistance;
}
