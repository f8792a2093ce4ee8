// Stand-in for the game's creature idles: the random idle animations a creature's AI may play
// while it has nothing to do (for the wolf, its dog-like fidgets), on top of the Animator's plain
// standing idle.
using System.Collections.Generic;

public partial class BaseAI
{
    // Animator trigger names of the random idles, as the prefab carries them.
    public List<string> m_idleAnimations = new List<string>();
}
