using UnityEngine;

/// <summary>
/// The sides units and bullets fight on: the human players, the AI enemies and the green team, the
/// AI allies of the players. Teams are compared by reference; the index is what goes over the
/// network. Each team has its own physics layer, per simulation copy, and its bullets look for the
/// layers of its enemies.
/// </summary>
public class Team
{
    public static readonly Team playerTeam = new Team(0, GameLayer.Human, new Color(0.2f, 0.4f, 1f));
    public static readonly Team aiTeam = new Team(1, GameLayer.AI, new Color(1f, 0.2f, 0.1f));
    public static readonly Team greenTeam = new Team(2, GameLayer.GreenTeam, new Color(0.2f, 0.9f, 0.2f));

    static readonly Team[] s_teams = { playerTeam, aiTeam, greenTeam };

    public readonly int teamIndex;
    /// <summary>The colour the radar marks the team's units with.</summary>
    public readonly Color baseColor;
    readonly GameLayer layer;

    Team(int teamIndex, GameLayer layer, Color baseColor)
    {
        this.teamIndex = teamIndex;
        this.layer = layer;
        this.baseColor = baseColor;
    }

    /// <summary>The team with that index, or null for an index no team has.</summary>
    public static Team fromIndex(int index)
    {
        if (index < 0 || index >= s_teams.Length)
        {
            return null;
        }
        return s_teams[index];
    }

    /// <summary>
    /// A team is its own ally; the players and the green team are allies of each other.
    /// </summary>
    public bool isAlly(Team other)
    {
        if (other == this)
        {
            return true;
        }
        return (this == playerTeam && other == greenTeam) || (this == greenTeam && other == playerTeam);
    }

    /// <summary>
    /// The AI team and the other two are enemies; a null team is nobody's enemy.
    /// </summary>
    public bool isEnemy(Team other)
    {
        return other != null && !isAlly(other);
    }

    public int GetPhysicsLayer(EntityBucket bucket)
    {
        return StaticLayers.GetLayer(layer, bucket);
    }

    /// <summary>
    /// The layers of this team's enemies in that simulation copy, where its bullets hit.
    /// </summary>
    public int GetEnemiesPhysicsMask(EntityBucket bucket)
    {
        int mask = 0;
        foreach (var team in s_teams)
        {
            if (isEnemy(team))
            {
                mask |= StaticLayers.GetLayerMask(team.layer, bucket);
            }
        }
        return mask;
    }

    public override string ToString()
    {
        return string.Format("Team({0})", layer);
    }
}
