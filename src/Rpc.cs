/*
 * Holds the RPC method names as string constants, so every call and registration can refer to one
 * shared spelling of each name.
 */
namespace Hati
{
    /// <summary>Rpc - the mod's RPC method names.</summary>
    internal static class Rpc
    {
        /// <summary>
        /// Every value is "Hati_" followed by its field name, and all the values differ, so a new
        /// entry should keep that pattern.
        /// </summary>
        public const string Report = "Hati_Report";

        public const string Outcome = "Hati_Outcome";

        public const string Admin = "Hati_Admin";

        public const string Spawn = "Hati_Spawn";

        public const string State = "Hati_State";

        public const string Omen = "Hati_Omen";

        public const string Reply = "Hati_Reply";

        public const string Howl = "Hati_Howl";

        public const string Msg = "Hati_Msg";

        public const string Fx = "Hati_Fx";

        public const string Tell = "Hati_Tell";

        public const string Warn = "Hati_Warn";

        public const string HowlStart = "Hati_HowlStart";

        public const string Vanish = "Hati_Vanish";

        public const string TrueHit = "Hati_TrueHit";
        public const string Field = "Hati_Field";
        public const string Step = "Hati_Step";
    }
}
