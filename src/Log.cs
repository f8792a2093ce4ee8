namespace Hati
{
    /// <summary>Log - le journal du mod, dans sa source de log BepInEx.</summary>
    internal static class Log
    {
        private static readonly BepInEx.Logging.ManualLogSource Source =
            BepInEx.Logging.Logger.CreateLogSource(HatiPlugin.ModName);

        internal static void Info(string msg) => Source.LogInfo(msg);

        internal static void Warn(string msg) => Source.LogWarning(msg);

        internal static void Error(string msg) => Source.LogError(msg);
    }
}
