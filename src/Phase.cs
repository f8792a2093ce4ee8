namespace Hati
{
    /// <summary>
    /// In each enum, members number from 0 in the order listed. Inserting or reordering changes the
    /// integer behind every later name.
    /// </summary>
    public enum SpawnMode { Watcher, Random }
    public enum BaseMode { Perimeter, Siege, NoSpawn }
    /// <summary>Who scales a pack: the game's own group scaling or a custom curve.</summary>
    public enum GroupScaling { Game, Custom }

    /// <summary>PackStyle - harassment vs the swarm.</summary>
    public enum PackStyle { Harass, Swarm }

    /// <summary>WolfKind - which wolf this is.</summary>
    internal enum WolfKind { Hati, Skoll, Mana }

    /// <summary>Outcome - how a night ended.</summary>
    internal enum Outcome { SpawnFailed, Fled, Killed, Spawned }

    /// <summary>TreeMode - what the hurler does about trees.</summary>
    public enum TreeMode { Ghost, Smash, Off }

    /// <summary>The hurler's moves.</summary>
    internal enum Move { None, Pounce, Breath, Sweep, Stomp, Dash, ShadowStep }

    /// <summary>Phase - the owned visual state machine.</summary>
    internal enum Phase { None, Stalk, Hunt, Howl, Swallow, Watch, Away }
}
