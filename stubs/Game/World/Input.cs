// Stand-in for the game's input layer (ZInput): keys as the engine's Input holds them this frame.
using UnityEngine;

public partial class ZInput
{
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
}
