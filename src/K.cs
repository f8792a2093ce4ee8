namespace Hati
{
    /// <summary>
    /// K - the ZDO keys. Every peer reads a wolf's state under these exact strings, so renaming
    /// one loses what is already stored under the old name.
    /// </summary>
    internal static class K
    {
        public const string Phase = "hati_phase";
        public const string Tier = "hati_tier";
        public const string Grudge = "hati_grudge";
        public const string Players = "hati_players";
        public const string Stance = "hati_stance";
        public const string StanceStep = "hati_stance_step";
        public const string Flees = "hati_flees";
        public const string Souls = "hati_souls";
        public const string Fake = "hati_fake";
        public const string Eclipse = "hati_eclipse";
        public const string Hidden = "hati_hidden";
        public const string BindUsed = "hati_bind_used";
        public const string Forced = "hati_forced";
        public const string Hunted = "hati_hunted";
        public const string PackDone = "hati_pack_done";
        public const string DamageMult = "hati_damage_mult";
        public const string Aggro = "hati_aggro";
        public const string PostDist = "hati_post_dist";
        public const string AttackChance = "hati_attack_chance";
        public const string BoundUntil = "hati_bound_until";
        public const string RevealUntil = "hati_reveal_until";
        public const string GleipnirUntil = "hati_gleipnir_until";
        public const string SpawnDay = "hati_spawn_day";
        public const string HuntStart = "hati_hunt_start";
        public const string AwayUntil = "hati_away_until";
        public const string Mark = "hati_mark";
        public const string LastHitter = "hati_last_hitter";

        /// <summary>The game's own key: the game writes it on a player's ZDO while in bed.</summary>
        public const string InBed = "inBed";
    }
}
