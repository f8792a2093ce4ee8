// Stand-in for the game's vanilla content: its bosses, each a creature prefab in the ZNetScene with the
// global key its defeat sets and its health, in the plainest form.
using UnityEngine;

public static partial class Vanilla
{
    // prefab, defeat key, health
    static readonly (string Name, string Key, float Health)[] BossTable =
    {
        ("Eikthyr", "defeated_eikthyr", 500f),
        ("gd_king", "defeated_gdking", 2500f),
        ("Bonemass", "defeated_bonemass", 5000f),
        ("Dragon", "defeated_dragon", 7500f),
        ("GoblinKing", "defeated_goblinking", 10000f),
        ("SeekerQueen", "defeated_queen", 12500f),
        ("Fader", "defeated_fader", 20000f),
    };

    static void BuildBosses()
    {
        foreach (var b in BossTable)
        {
            Character c = Asset(b.Name, s_net, true, "character").AddComponent<Character>();
            c.m_name = b.Name;
            c.m_faction = Character.Faction.Boss;
            c.m_boss = true;
            c.m_defeatSetGlobalKey = b.Key;
            c.m_health = b.Health;
        }
    }
}
