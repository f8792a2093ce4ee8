/*
 * Declares the mod's settings as static BepInEx config entries, binds them all in one pass from a
 * ConfigFile, and then upgrades saved values through a numbered revision chain so that a stored
 * file is brought forward once per step. Other code reads the public entries directly. String
 * entries that hold lists are decoded when asked for: per-tier comma lists through TierValue,
 * recipes through ParseRecipe, stance thresholds through StanceThresholds, which caches its parse
 * by source string, and held light items through IsLightItem. Bind has to run before anything
 * reads an entry, because the fields stay null until then. Entries given the A attributes are
 * marked admin-only for Jotunn, while those bound without them are per-machine settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace Hati
{
    /// <summary>
    /// Configuration du mod, garnie dans <see cref="Bind"/>.
    /// </summary>
    internal static class Cfg
    {
        /// <summary>
        /// Master switch; null until Bind runs, like every field declared here.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Nightly chance settings expressed in percent on a 0 to 100 scale, plus
        /// MinOnlineCoverage, which is a 0 to 1 fraction of the night rather than a percent.
        /// </summary>
        public static ConfigEntry<float> ChanceStep, ChanceCap, MinOnlineCoverage;
        /// <summary>
        /// Three fractions of the night between 0 and 1. Each one is clamped separately by its
        /// range. The bound defaults keep WindowStart below WindowEnd and WindowEnd below GiveUpAt.
        /// </summary>
        public static ConfigEntry<float> WindowStart, WindowEnd, GiveUpAt;
        /// <summary>
        /// Integer thresholds. AttackMinTier is clamped to the tier range 0 to 8, and OmenMinVeille
        /// is a count of consecutive nights clamped to 0 to 20.
        /// </summary>
        public static ConfigEntry<int> AttackMinTier, OmenMinVeille;
        public static ConfigEntry<float> OmenChance;
        /// <summary>
        /// Enum entry. BepInEx stores it under the member name, so renaming a BaseMode member
        /// changes how saved text maps back to a value.
        /// </summary>
        public static ConfigEntry<BaseMode> BaseBehaviour;
        /// <summary>
        /// Comma-separated list of global keys kept in their given order; this file never splits
        /// it.
        /// </summary>
        public static ConfigEntry<string> BossKeys;

        /// <summary>
        /// Spawn distances in metres and a slope limit in degrees. None of them has an acceptable
        /// range, so any float written in the file is accepted as it stands.
        /// </summary>
        public static ConfigEntry<float> SpawnMin, SpawnMax, SpawnFallback, BaseClearance, BuildClearance,
            MaxSlope;
        public static ConfigEntry<float> StalkSeconds, StalkVanishDistance;

        /// <summary>
        /// Comma-separated lists of nine values for tiers T0 to T8, read one tier at a time through
        /// TierValue. The commas are separators, so any decimal inside a value must use a dot.
        /// </summary>
        public static ConfigEntry<string> TierHealth, TierBite, MaxHitByTier, TierPackCount, TierPackHealth;
        /// <summary>
        /// FrostShare is clamped to 0 to 1. PackBiteShare is clamped to 0 to 2, so a pack wolf can
        /// be set to bite harder than the boss itself.
        /// </summary>
        public static ConfigEntry<float> FrostShare, PackBiteShare;
        /// <summary>
        /// Fractions of the bite that are dealt per breath puff and per ground-field tick, each
        /// clamped to 0 to 1.
        /// </summary>
        public static ConfigEntry<float> BreathTickShare, FieldTickShare;
        /// <summary>
        /// Multiplier applied from one soul to the next: with 0.5 and a first heal of 10 %, the
        /// following souls heal 5 % and then 2.5 %.
        /// </summary>
        public static ConfigEntry<float> SoulHealDecay;
        public static ConfigEntry<int> SoulHealMax;
        public static ConfigEntry<int> PackCap;

        // Multijoueur : Game = le renfort multijoueur des boss du jeu ; Custom = les réglages ci-dessous.
        public static ConfigEntry<float> GroupRange, GroupHealthPercent, GroupDamagePercent;
        public static ConfigEntry<int> GroupMaxPlayers, GroupPackWolves;
        /// <summary>
        /// Chooses between the game's own multiplayer scaling (Game) and the percentages above
        /// (Custom).
        /// </summary>
        public static ConfigEntry<GroupScaling> GroupMode;
        /// <summary>
        /// SoulHealPercent is Hati's heal from the first death, in percent; the two grudge
        /// percentages are added for each dawn survived.
        /// </summary>
        public static ConfigEntry<float> SoulHealPercent, GrudgeHealthPercent, GrudgeDamagePercent;
        public static ConfigEntry<int> GrudgeMax;
        /// <summary>
        /// Scale and SpeedMultiplier are relative to the base wolf. EclipseAt is a health fraction
        /// between 0 and 1.
        /// </summary>
        public static ConfigEntry<float> Scale, SpeedMultiplier, EclipseAt;
        public static ConfigEntry<TreeMode> Trees;

        // Le veilleur sur sa crête : mode d'apparition, rayons d'agression, chasse.
        public static ConfigEntry<SpawnMode> Mode;
        /// <summary>
        /// Watcher aggro radius in metres: a base value, a gain per vigil night and a ceiling.
        /// </summary>
        public static ConfigEntry<float> AggroBase, AggroPerNight, AggroMax;
        /// <summary>
        /// Watcher post distance in metres: a far start, the metres gained per vigil night, and a
        /// near floor.
        /// </summary>
        public static ConfigEntry<float> PostFar, PostPerNight, PostNear;
        public static ConfigEntry<float> WatchRelocate, WatchStart;
        /// <summary>
        /// Attack chance in percent when provoked. AttackBase and AttackMax are clamped to 0 to
        /// 100; the per-night and per-retreat gains carry no range.
        /// </summary>
        public static ConfigEntry<float> AttackBase, AttackPerNight, AttackMax;
        /// <summary>
        /// AwayMin and AwayMax are the bounds in seconds of the disappearance after a retreat.
        /// </summary>
        public static ConfigEntry<float> AttackPerFlee, AwayMin, AwayMax;
        /// <summary>
        /// Durations in seconds. MinHuntSeconds has no range; OvertimeSeconds is clamped to 0 to
        /// 900.
        /// </summary>
        public static ConfigEntry<float> MinHuntSeconds, OvertimeSeconds;

        public static ConfigEntry<float> TreeSafeRadius;
        /// <summary>
        /// Persisted migration counter checked at the end of Bind; the revision blocks raise it to
        /// 17.
        /// </summary>
        public static ConfigEntry<int> ConfigRevision;

        // Monte de palier avec les biomes.
        public static ConfigEntry<bool> BiomeRaisesTier;

        // Moveset.
        public static ConfigEntry<float> CameraShake;
        /// <summary>
        /// When false, the special attacks are disabled and only the bite remains.
        /// </summary>
        public static ConfigEntry<bool> Moveset;
        /// <summary>
        /// Number of melee bites before disengaging, clamped to 1 to 10.
        /// </summary>
        public static ConfigEntry<int> MeleeBites;

        // Meute : Harass (encercler, un assaillant a la fois qui s'eloigne au coup suivant) ou Swarm (ancienne IA).
        public static ConfigEntry<PackStyle> PackMode;
        /// <summary>
        /// Number of simultaneous strikers on a single player in Harass mode, clamped to 1 to 8.
        /// </summary>
        public static ConfigEntry<int> PackStrikers;
        /// <summary>
        /// Harass-mode tuning in metres, seconds and metres per second. PackRunSpeed at 0 means the
        /// wolf's own speed is used.
        /// </summary>
        public static ConfigEntry<float> PackRing, PackCooldown, PackLeash, PackRunSpeed;

        // Hurlement et etincelles.
        public static ConfigEntry<float> HowlInterval, FireRadius, ShockRadius;
        /// <summary>
        /// Local volume setting, clamped to 0 to 1.
        /// </summary>
        public static ConfigEntry<float> HowlVolume;
        public static ConfigEntry<bool> HowlScreenVeil;
        /// <summary>Écrit une fois par version le squelette, le maillage et les animations du loup ; pour préparer de nouvelles animations.</summary>
        public static ConfigEntry<bool> DumpModel;
        /// <summary>
        /// ShockShare is a fraction of the bite. FearSeconds and FearStaminaRegen are said in their
        /// descriptions to need a restart.
        /// </summary>
        public static ConfigEntry<float> ShockShare, FearSeconds, FearStaminaRegen;
        public static ConfigEntry<float> TorchLockout, WildFireSeconds;
        /// <summary>
        /// Comma-separated prefab names matched case-insensitively by IsLightItem.
        /// </summary>
        public static ConfigEntry<string> LightItems;

        // Ciblage, vie du jeu.
        public static ConfigEntry<float> InsomniaWeight, DeathGraceSeconds;
        /// <summary>Pas d'apparition pendant un raid vanilla en cours.</summary>
        public static ConfigEntry<bool> BlockDuringRaids;
        public static ConfigEntry<float> BossFightRange;
        public static ConfigEntry<bool> PackHuntsLivestock;
        public static ConfigEntry<float> LivestockRange;
        /// <summary>
        /// Name of a game music track; left empty by default.
        /// </summary>
        public static ConfigEntry<string> MusicName;

        // Aspect et ambiance.
        public static ConfigEntry<bool> MoonDisc, FieldMist, ProceduralAnim, FootIK, CleanIdles, NewLeaps, BossSkin, BossRunes;
        /// <summary>
        /// FootIKMax is clamped to 0.05 to 0.6 and the two opacity-like values to 0 to 1, while
        /// MoonSize has no range.
        /// </summary>
        public static ConfigEntry<float> FootIKMax, MoonSize, GhostOpacity, GlowThroughLeaves;

        // Objets et crafts.
        public static ConfigEntry<string> GleipnirRecipe, GleipnirStation;
        public static ConfigEntry<float> GleipnirSeconds, GleipnirHealth, GleipnirDamageBonus, GleipnirRange;
        public static ConfigEntry<string> SunstoneRecipe, SunstoneStation;
        public static ConfigEntry<float> SunstoneStun, SunstoneReveal, SunstoneRange;
        public static ConfigEntry<string> EyeRecipe, EyeStation;
        public static ConfigEntry<int> EyeAmount;
        public static ConfigEntry<float> EyeSeconds;
        /// <summary>
        /// Cape recipes use the three-part form, so perLevel is set for each ingredient.
        /// </summary>
        public static ConfigEntry<string> CapeRecipe, CapeStation, SkollCapeRecipe;
        public static ConfigEntry<float> CapeSneak;

        // Armure de Hati : rassemblement et pouvoir du set.
        public static ConfigEntry<string> ArmorPelts;
        public static ConfigEntry<float> SetSpeedDay, SetSpeedNight;
        public static ConfigEntry<float> SetStaminaRegenNight;
        public static ConfigEntry<bool> StepEnabled;
        /// <summary>
        /// Unity KeyCode values. StepKeyAlt set to None disables the second key.
        /// </summary>
        public static ConfigEntry<KeyCode> StepKey, StepKeyAlt;
        /// <summary>
        /// Step length and cooldowns are clamped by their ranges: 3 to 15 m, 2 to 120 s for each
        /// cooldown, and 0 to 100 stamina.
        /// </summary>
        public static ConfigEntry<float> StepDistance, StepCooldownDay, StepCooldownNight, StepStamina;
        public static ConfigEntry<float> StepInvulnAfter;

        // Sköll.
        public static ConfigEntry<bool> ChainEnabled;
        public static ConfigEntry<float> SkollChanceBase, SkollChanceStep, SkollArriveAt, SkollScale;
        /// <summary>
        /// Per-tier multiplier lists relative to Hati at the same tier, nine values each, read
        /// through TierValue.
        /// </summary>
        public static ConfigEntry<string> SkollHealthByTier, SkollDamageByTier;
        public static ConfigEntry<string> ManagarmrHealthByTier, ManagarmrDamageByTier;
        /// <summary>
        /// Per-tier hit-cap lists in percent of the victim's max health; 0 means no cap.
        /// </summary>
        public static ConfigEntry<string> SkollMaxHitByTier, ManagarmrMaxHitByTier;
        public static ConfigEntry<float> FireFieldSeconds;
        /// <summary>
        /// Delay in days clamped to 1 to 10.
        /// </summary>
        public static ConfigEntry<int> ManagarmrDelayDays;
        public static ConfigEntry<float> ManagarmrSoulHeal;
        /// <summary>
        /// ManagarmrEclipseAt has no range, unlike EclipseAt; ManagarmrArriveAt is clamped to 0.55
        /// to 0.74.
        /// </summary>
        public static ConfigEntry<float> ManagarmrEclipseAt, ManagarmrScale, ManagarmrArriveAt;
        /// <summary>
        /// Comma-separated health fractions turned into a sorted array by StanceThresholds.
        /// </summary>
        public static ConfigEntry<string> ManagarmrStances;

        public static ConfigEntry<bool> AllowClientCommands, VerboseLog;
        /// <summary>
        /// Cache key for StanceThresholds. It starts null, so the first call always parses even
        /// when the entry is empty.
        /// </summary>
        private static string _stanceSrc;
        /// <summary>
        /// Last parsed thresholds, shared by every caller until the source string changes, so
        /// callers must not modify the array.
        /// </summary>
        private static float[] _stances = new float[0];

        /// <summary>Entrées réservées à l’admin.</summary>
        private static ConfigurationManagerAttributes A => new ConfigurationManagerAttributes
        {
            IsAdminOnly = true
        };

        /// <summary>
        /// Binds the entries in one sequence and then applies the revision migrations. The
        /// migrations refer to entries bound earlier in this method, so they have to stay after the
        /// last Bind call. BepInEx identifies a saved value by its section and key strings, so
        /// changing either string makes a new entry and stops the old saved value from being read.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            // Reset silencieux vers le défaut si la valeur sauvegardée est une ancienne valeur par défaut exacte.
            void Reset(ConfigEntryBase h, params string[] olds)
            {
                // Normalises a saved value before comparing it: spaces are removed and commas
                // become dots. For example, "400, 900" becomes "400.900", and a float printed as
                // "12,5" under a comma-decimal culture becomes "12.5". The candidate values are
                // normalised the same way, so list strings still match. The first match resets the
                // entry to its default; with no match the entry is left unchanged.
                string v = (h.BoxedValue?.ToString() ?? "").Replace(" ", "").Replace(',', '.');
                foreach (string o in olds)
                    if (v == o.Replace(" ", "").Replace(',', '.')) { h.BoxedValue = h.DefaultValue; return; }
            }

            // Reset sans conversion des virgules.
            void ResetKeepCommas(ConfigEntryBase h, params string[] olds)
            {
                // Same comparison without turning commas into dots, so "400,900" is compared
                // literally once spaces are stripped.
                string v = (h.BoxedValue?.ToString() ?? "").Replace(" ", "");
                foreach (string o in olds)
                    if (v == o.Replace(" ", "")) { h.BoxedValue = h.DefaultValue; return; }
            }

            // The A property builds a fresh attributes object on each access, so every admin entry
            // gets its own IsAdminOnly instance.
            Enabled = c.Bind(
                "1 - Général", "Enabled", true,
                new ConfigDescription("Active Hati.", null, A));
            // AcceptableValueRange makes BepInEx clamp the value, so a saved 150 is read back as
            // 100.
            ChanceStep = c.Bind(
                "2 - Veille", "ChanceStepPercent", 15f,
                new ConfigDescription(
                    "Chance ajoutée par nuit veillée d'affilée (en %). Nuit 2 = 15 %, nuit 3 = 30 %...",
                    new AcceptableValueRange<float>(0f, 100f), A));
            ChanceCap = c.Bind(
                "2 - Veille", "ChanceCapPercent", 85f,
                new ConfigDescription("Plafond de la chance par nuit (en %).", new AcceptableValueRange<float>(0f, 100f), A));
            MinOnlineCoverage = c.Bind(
                "2 - Veille", "MinOnlineCoverage", 0.5f,
                new ConfigDescription(
                    "Part minimale de la nuit avec au moins un joueur connecté pour qu'elle compte.",
                    new AcceptableValueRange<float>(0f, 1f), A));
            WindowStart = c.Bind("2 - Veille", "SpawnWindowStart", 0.15f,
                new ConfigDescription("Début de la fenêtre d'arrivée, en fraction de la nuit.",
                    new AcceptableValueRange<float>(0f, 1f), A));
            WindowEnd = c.Bind("2 - Veille", "SpawnWindowEnd", 0.55f,
                new ConfigDescription("Fin de la fenêtre d'arrivée, en fraction de la nuit.",
                    new AcceptableValueRange<float>(0f, 1f), A));
            GiveUpAt = c.Bind("2 - Veille", "GiveUpAt", 0.7f,
                new ConfigDescription(
                    "Si aucune cible valide avant cette fraction de nuit, l'attaque est annulée (le risque reste acquis).",
                    new AcceptableValueRange<float>(0f, 1f), A));
            AttackMinTier = c.Bind("2 - Veille", "AttackMinTier", 1,
                new ConfigDescription(
                    "Palier minimal pour qu'il attaque. En dessous, il ne fait qu'observer.",
                    new AcceptableValueRange<int>(0, 8), A));
            OmenMinVeille = c.Bind("2 - Veille", "OmenMinVeille", 2,
                new ConfigDescription(
                    "Nuits veillées d'affilée avant les fausses apparitions à la lisière.",
                    new AcceptableValueRange<int>(0, 20), A));
            OmenChance = c.Bind("2 - Veille", "OmenChancePercent", 25f,
                new ConfigDescription(
                    "Chance par nuit d'une fausse apparition (en %).", new AcceptableValueRange<float>(0f, 100f), A));
            BaseBehaviour = c.Bind("2 - Veille", "BaseBehaviour", BaseMode.Perimeter,
                new ConfigDescription(
                    "Comportement quand la cible est dans une base.", null, A));
            // Left empty by default. This file stores the text but never splits it.
            BossKeys = c.Bind(
                "2 - Veille", "BossKeys", "",
                new ConfigDescription(
                    "Clés globales des boss, séparées par des virgules, dans l'ordre. Vide = détection automatique.", null, A));

            // SpawnMin, SpawnMax and SpawnFallback have defaults of 55 < 85 < 150 m, but nothing
            // here keeps that order if the file is edited.
            SpawnMin = c.Bind("3 - Apparition", "MinDistance", 55f,
                new ConfigDescription("Distance minimale à la cible (m).", null, A));
            SpawnMax = c.Bind("3 - Apparition", "MaxDistance", 85f,
                new ConfigDescription("Distance maximale à la cible (m).", null, A));
            SpawnFallback = c.Bind("3 - Apparition", "FallbackDistance", 150f,
                new ConfigDescription("Distance maximale après 30 essais ratés (m).", null, A));
            BaseClearance = c.Bind("3 - Apparition", "BaseClearance", 30f,
                new ConfigDescription("Distance minimale à une zone de base (m).", null, A));
            BuildClearance = c.Bind("3 - Apparition", "BuildClearance", 20f,
                new ConfigDescription("Distance minimale à une construction (m).", null, A));
            MaxSlope = c.Bind("3 - Apparition", "MaxSlopeDegrees", 35f,
                new ConfigDescription("Pente maximale du point d'apparition.", null, A));
            StalkSeconds = c.Bind("3 - Apparition", "StalkSeconds", 25f,
                new ConfigDescription("Durée de la Traque avant l'attaque (s).", null, A));
            // The key written to the file is "StalkTriggerDistance" while the field is named
            // StalkVanishDistance, so searching the file requires the key.
            StalkVanishDistance = c.Bind("3 - Apparition", "StalkTriggerDistance", 40f,
                new ConfigDescription(
                    "Approcher plus près pendant la Traque déclenche l'attaque, ou dissipe une fausse apparition (m).",
                    null, A));

            // Read with TierValue, which clamps the tier index: tier 3 gives 6400, tier 12 falls
            // back to the last value, 27500, and a negative tier gives index 0.
            TierHealth = c.Bind(
                "4 - Combat", "HealthByTier", "400,2700,4600,6400,8500,12000,18000,25000,27500",
                new ConfigDescription(
                    "PV de Hati pour les paliers T0 à T8. Par défaut (1.0.4), avec l'équipement du biome en cours au niveau 3-4 : environ 2 min 45 à 3 min en solo jusqu'à T5, 3 min 30 en T6, 4 min en T7-T8 (à deux : ×0,65). Plus dur que le boss suivant jusqu'à la Reine, au niveau de Fader, juste sous Kall, pour laisser Sköll et Mánagarmr au-dessus et faisables (outil : tools/balance.py).",
                    null, A));
            TierBite = c.Bind(
                "4 - Combat", "BiteByTier", "25,70,95,145,150,170,210,245,250",
                new ConfigDescription(
                    "Dégâts de la morsure pour T0 à T8 ; les coups spéciaux en sont des fractions. Par défaut (1.0.4), une morsure qui passe enlève ~27-28 % de la vie d'un joueur équipé du biome en cours (niveau 4) jusqu'à T5, ~32-35 % ensuite ; quelques points de plus au niveau 3.",
                    null, A));
            TierPackCount = c.Bind(
                "4 - Combat", "PackCountByTier", "1,2,2,3,3,3,4,5,5",
                new ConfigDescription("Loups de la meute d'ombre pour T0 à T8.", null, A));
            TierPackHealth = c.Bind(
                "4 - Combat", "PackHealthByTier", "60,100,150,220,290,400,520,640,660",
                new ConfigDescription("PV d'un loup de la meute pour T0 à T8.", null, A));
            FrostShare = c.Bind("4 - Combat", "FrostShare", 0.25f,
                new ConfigDescription(
                    "Part de chaque coup convertie en givre (en feu pour Sköll et pour Mánagarmr en posture de feu).",
                    new AcceptableValueRange<float>(0f, 1f), A));
            BreathTickShare = c.Bind(
                "4 - Combat", "BreathTickShare", 0.08f,
                new ConfigDescription(
                    "Souffle : part de la morsure par bouffée (7 sur un souffle complet). Passe l'armure, pas les résistances ; moitié si le bouclier est levé.",
                    new AcceptableValueRange<float>(0f, 1f), A));
            FieldTickShare = c.Bind(
                "4 - Combat", "FieldTickShare", 0.04f,
                new ConfigDescription(
                    "Sol brûlant, cercle de feu, fissures de lave : part de la morsure toutes les 0,5 s. Passe l'armure, pas la résistance au feu.",
                    new AcceptableValueRange<float>(0f, 1f), A));
            // The per-tier caps, in percent, are read with TierValue like the other tier lists; an
            // entry of 0 disables the cap for that tier.
            MaxHitByTier = c.Bind(
                "4 - Combat", "MaxHitPercentByTier", "35,35,35,40,40,40,40,40,40",
                new ConfigDescription(
                    "Plafond d'un coup de Hati et de sa meute, en % de la vie max du joueur touché, pour T0 à T8 (après résistances et armure, feu et givre compris). Protège le joueur qui arrive dans un palier avec l'équipement du précédent : sans plafond, une morsure lui prend ~42 % de sa vie en T1 et ~38 % en T2, contre ~27 % équipé du biome en cours (inchangé). À partir de T3, l'écart n'est plus que de 4 à 8 points : 40 % ne sert que de filet (joueur mal nourri). 0 = pas de plafond.",
                    null, A));
            PackBiteShare = c.Bind(
                "4 - Combat", "PackBiteShare", 0.5f,
                new ConfigDescription(
                    "Dégâts d'un loup de la meute, en part de la morsure de Hati.",
                    new AcceptableValueRange<float>(0f, 2f), A));
            // No range is set, so the pack ceiling is whatever integer is saved.
            PackCap = c.Bind(
                "4 - Combat", "PackCap", 8,
                new ConfigDescription("Taille maximale de la meute.", null, A));
            // The value is stored by its enum name. Game and Custom select which group-scaling
            // path applies.
            GroupMode = c.Bind(
                "4b - Multijoueur", "Mode", GroupScaling.Game,
                new ConfigDescription(
                    "Game = exactement comme les boss du jeu (renfort multijoueur de Valheim, réglages ci-dessous ignorés sauf les loups). Custom = renfort plus fort, avec les pourcentages ci-dessous.",
                    null, A));
            GroupRange = c.Bind("4b - Multijoueur", "PlayerRange", 100f,
                new ConfigDescription(
                    "Mode Custom : les joueurs à moins de cette distance (m) comptent.",
                    new AcceptableValueRange<float>(20f, 300f), A));
            GroupMaxPlayers = c.Bind("4b - Multijoueur", "MaxPlayers", 10,
                new ConfigDescription(
                    "Mode Custom : au-delà de ce nombre de joueurs, plus de renfort.",
                    new AcceptableValueRange<int>(1, 20), A));
            GroupHealthPercent = c.Bind("4b - Multijoueur", "HealthPerPlayerPercent", 70f,
                new ConfigDescription(
                    "Mode Custom : résistance de Hati et Mánagarmr par joueur en plus (%) ; 70 = il encaisse comme s'il avait +70 % de PV par joueur (le jeu : 30).",
                    new AcceptableValueRange<float>(0f, 300f), A));
            GroupDamagePercent = c.Bind("4b - Multijoueur", "DamagePerPlayerPercent", 10f,
                new ConfigDescription(
                    "Mode Custom : dégâts de Hati, Mánagarmr et de la meute par joueur en plus (%) (le jeu : 4).",
                    new AcceptableValueRange<float>(0f, 100f), A));
            // Clamped to 0 to 4 extra wolves per additional player; revision 8 resets it to this
            // default.
            GroupPackWolves = c.Bind("4b - Multijoueur", "PackWolvesPerPlayer", 0,
                new ConfigDescription(
                    "Loups d'ombre en plus par joueur en plus à 100 m, au début de la chasse (plafonné par PackCap). 0 = comme le jeu : la meute est renforcée comme tout monstre, pas multipliée.",
                    new AcceptableValueRange<int>(0, 4), A));
            // Bound in section "3 - Apparition" next to the spawn settings, even though it is
            // declared among the watcher fields.
            Mode = c.Bind("3 - Apparition", "Mode", SpawnMode.Watcher,
                new ConfigDescription(
                    "Watcher = il est là chaque nuit, immobile au loin, et chasse quiconque entre dans son rayon d'agression (qui grandit avec les nuits veillées). Random = ancien mode, apparition au hasard.",
                    null, A));
            // Revision 3 resets this entry and the next four listed there to their defaults.
            AggroBase = c.Bind("3b - Veilleur", "AggroRadiusBase", 12f,
                new ConfigDescription(
                    "Rayon d'agression sans nuit veillée (m) : il faut presque aller le toucher.", null, A));
            AggroPerNight = c.Bind("3b - Veilleur", "AggroRadiusPerNight", 6.5f,
                new ConfigDescription("Rayon gagné par nuit veillée d'affilée (m).", null, A));
            AggroMax = c.Bind("3b - Veilleur", "AggroRadiusMax", 40f,
                new ConfigDescription("Rayon maximal (m).", null, A));
            PostFar = c.Bind("3b - Veilleur", "PostDistanceFar", 95f,
                new ConfigDescription(
                    "Distance de son poste sans nuit veillée (m). Au-delà de ~95 m, le terrain n'est pas toujours chargé : il se rapproche alors de lui-même.",
                    null, A));
            PostPerNight = c.Bind("3b - Veilleur", "PostDistancePerNight", 12f,
                new ConfigDescription("Mètres dont il se rapproche par nuit veillée d'affilée.", null, A));
            PostNear = c.Bind("3b - Veilleur", "PostDistanceNear", 45f,
                new ConfigDescription(
                    "Distance minimale de son poste (m). Il reste toujours au moins 5 m hors de son rayon.", null, A));
            AttackBase = c.Bind("3b - Veilleur", "AttackChanceBase", 25f,
                new ConfigDescription(
                    "Chance (%) qu'il attaque quand on le provoque (entrer dans son rayon, le frapper), " +
                    "sans nuit veillée. Sinon il se dérobe.", new AcceptableValueRange<float>(0f, 100f), A));
            AttackPerNight = c.Bind("3b - Veilleur", "AttackChancePerNight", 17f,
                new ConfigDescription(
                    "Chance d'attaque gagnée par nuit veillée d'affilée (%).", null, A));
            AttackMax = c.Bind("3b - Veilleur", "AttackChanceMax", 95f,
                new ConfigDescription(
                    "Chance d'attaque maximale (%) avant les dérobades.", new AcceptableValueRange<float>(0f, 100f), A));
            AttackPerFlee = c.Bind("3b - Veilleur", "AttackChancePerRetreat", 20f,
                new ConfigDescription(
                    "Chance d'attaque gagnée à chaque dérobade de la même nuit (%) : il s'enhardit.", null, A));
            AwayMin = c.Bind("3b - Veilleur", "RetreatMinSeconds", 60f,
                new ConfigDescription(
                    "Après une dérobade, il disparaît au moins N secondes avant de revenir plus loin.", null, A));
            AwayMax = c.Bind("3b - Veilleur", "RetreatMaxSeconds", 120f,
                new ConfigDescription("… et au plus N secondes.", null, A));
            MinHuntSeconds = c.Bind("3b - Veilleur", "MinHuntSeconds", 300f,
                new ConfigDescription(
                    "Une chasse dure au moins N secondes : déclenchée juste avant l'aube, il ne s'enfuit pas " +
                    "aussitôt (5 min : le combat le plus long en solo, Hati T8 en début de palier, prend ~4 min 40).", null, A));
            OvertimeSeconds = c.Bind("3b - Veilleur", "OvertimeSeconds", 180f,
                new ConfigDescription(
                    "Prolongation : un loup qui se bat encore quand son heure de départ arrive (l'aube pour Hati " +
                    "et Mánagarmr, le coucher du soleil pour Sköll) reste jusqu'à N secondes de plus. Le combat " +
                    "doit être engagé ; un loup qui n'a pas encore attaqué part à l'heure. 0 = départ à l'heure.",
                    new AcceptableValueRange<float>(0f, 900f), A));
            WatchRelocate = c.Bind("3b - Veilleur", "RelocateSeconds", 75f,
                new ConfigDescription(
                    "Il change de poste environ toutes les N secondes (±25 %), ou dès qu'on s'éloigne trop.",
                    null, A));
            // Clamped to 0 to 0.8, so the arrival time can never be set past 80 % of the night.
            WatchStart = c.Bind("3b - Veilleur", "ArrivalAt", 0.1f,
                new ConfigDescription(
                    "Moment de la nuit où il arrive (0 = tombée à 18 h, 1 = aube à 6 h). 0,1 ≈ 19 h 10, ~55 s " +
                    "réelles après la tombée : le temps que l'obscurité fasse ressortir ses yeux (nuit de 9 min, " +
                    "il reste ~8 min avant l'aube). Ne change rien à la Veille, jugée à l'aube.",
                    new AcceptableValueRange<float>(0f, 0.8f), A));
            BiomeRaisesTier = c.Bind("3 - Apparition", "BiomeRaisesTier", false,
                new ConfigDescription(
                    "Si vrai, visiter un biome plus avancé monte le palier d'un cran au-dessus des boss vaincus. Faux : le palier ne dépend que des boss vaincus.",
                    null, A));
            Moveset = c.Bind("4 - Combat", "Moveset", true,
                new ConfigDescription(
                    "Attaques spéciales de Hati (bond, souffle de givre, balayage, piétinement, repli, pas de l'ombre). Désactivé : il ne fait que mordre.",
                    null, A));
            // Clamped to at least 1 bite, so the boss always bites at least once before
            // disengaging.
            MeleeBites = c.Bind(
                "4 - Combat", "MeleeBitesBeforeDisengage", 2,
                new ConfigDescription(
                    "Morsures au corps à corps avant qu'il rompe le contact pour une attaque à distance.",
                    new AcceptableValueRange<int>(1, 10), A));
            // Hors du panneau admin : chaque joueur ajuste les tremblements sur sa propre machine.
            CameraShake = c.Bind(
                "1 - Général", "CameraShake", 1f,
                new ConfigDescription(
                    "Intensité des tremblements d'écran (0 = aucun, 1 = normal). Réglage local.",
                    new AcceptableValueRange<float>(0f, 3f)));
            // Enum stored by name; Harass is the default.
            PackMode = c.Bind(
                "4 - Combat", "PackStyle", PackStyle.Harass,
                new ConfigDescription(
                    "Harass = la meute encercle sa proie et mord à tour de rôle ; Swarm = IA vanilla, tous mordent en continu.",
                    null, A));
            PackStrikers = c.Bind(
                "4 - Combat", "PackStrikersPerPlayer", 1,
                new ConfigDescription(
                    "Mode Harass : loups qui attaquent en même temps le même joueur (les autres tournent autour).",
                    new AcceptableValueRange<int>(1, 8), A));
            PackRing = c.Bind("4 - Combat", "PackRingRadius", 12f,
                new ConfigDescription("Mode Harass : rayon du cercle autour de la proie (m).", null, A));
            PackCooldown = c.Bind("4 - Combat", "PackStrikeCooldown", 8f,
                new ConfigDescription("Mode Harass : repos d'un loup entre deux assauts (s, ±30 %).", null, A));
            PackLeash = c.Bind(
                "4 - Combat", "PackLeash", 40f,
                new ConfigDescription(
                    "La meute ne s'éloigne pas de Hati au-delà de cette distance : fuir loin de lui, c'est la semer (m).",
                    null, A));
            // Clamped to nothing; a value of 0 hands the speed back to the wolf's own speed.
            PackRunSpeed = c.Bind(
                "4 - Combat", "PackRunSpeed", 6.5f,
                new ConfigDescription(
                    "Vitesse de course maximale des ombres (m/s ; un joueur qui sprinte fait environ 7). 0 = vitesse du loup.", null, A));
            SoulHealPercent = c.Bind(
                "4 - Combat", "SoulHealPercent", 10f,
                new ConfigDescription(
                    "PV rendus à Hati par le premier joueur mort près de lui pendant un combat (% des PV max). Les suivants rendent moins (SoulHealDecay).", null, A));
            SoulHealDecay = c.Bind("4 - Combat", "SoulHealDecay", 0.5f,
                new ConfigDescription(
                    "Chaque âme suivante rend cette part de la précédente (0,5 : 10 %, 5 %, 2,5 %).",
                    new AcceptableValueRange<float>(0f, 1f), A));
            // Clamped to 0 to 20; 0 means deaths never heal him.
            SoulHealMax = c.Bind("4 - Combat", "SoulHealMax", 3,
                new ConfigDescription(
                    "Âmes au plus par combat ; au-delà, une mort ne le soigne plus.",
                    new AcceptableValueRange<int>(0, 20), A));
            GrudgeHealthPercent = c.Bind(
                "4 - Combat", "GrudgeHealthPercent", 10f,
                new ConfigDescription(
                    "Rancune : PV en plus par aube survécue (%). 0 = il revient tel quel.", null, A));
            GrudgeDamagePercent = c.Bind(
                "4 - Combat", "GrudgeDamagePercent", 5f,
                new ConfigDescription(
                    "Rancune : dégâts en plus par aube survécue (%). L'armure du jeu amplifie les hausses de dégâts (+5 % de dégâts ≈ +10 % encaissés). 0 = il revient tel quel.", null, A));
            // Revisions 9 and 10 both reset this entry together with the two grudge percentages.
            GrudgeMax = c.Bind(
                "4 - Combat", "GrudgeMax", 3,
                new ConfigDescription("Cumul maximal de la rancune (remise à 0 à sa mort ou après une nuit dormie). 0 = pas de rancune.",
                    null, A));
            // The description notes that a restart is needed, so changing it in play has no
            // immediate effect on Hati.
            Scale = c.Bind("4 - Combat", "Scale", 4.5f,
                new ConfigDescription("Échelle de Hati par rapport au loup (redémarrage requis).", null, A));
            Trees = c.Bind(
                "4 - Combat", "Trees", TreeMode.Smash,
                new ConfigDescription(
                    "Arbres sur son passage : Smash = il abat les arbres debout pendant la chasse (il les traverse pendant la Traque, près des constructions, et toujours pour les troncs couchés et les souches), Ghost = il traverse tout comme une ombre, Off = les arbres le bloquent.",
                    null, A));
            TreeSafeRadius = c.Bind(
                "4 - Combat", "TreeSafeRadius", 30f,
                new ConfigDescription(
                    "Mode Smash : aucun arbre abattu à moins de cette distance d'une construction ou d'une zone de base (m).",
                    null, A));
            SpeedMultiplier = c.Bind("4 - Combat", "SpeedMultiplier", 1.5f,
                new ConfigDescription("Multiplicateur de vitesse par rapport au loup (redémarrage requis).", null, A));
            EclipseAt = c.Bind("4 - Combat", "EclipseAtHealth", 0.5f,
                new ConfigDescription(
                    "Fraction de PV sous laquelle il avale la lune.", new AcceptableValueRange<float>(0f, 1f), A));

            HowlInterval = c.Bind("5 - Hurlement", "IntervalSeconds", 45f,
                new ConfigDescription("Temps entre deux hurlements (s).", null, A));
            FireRadius = c.Bind("5 - Hurlement", "FireRadius", 60f,
                new ConfigDescription("Rayon d'extinction des feux et des torches (m).", null, A));
            ShockRadius = c.Bind("5 - Hurlement", "ShockRadius", 12f,
                new ConfigDescription("Rayon de l'onde de choc (m).", null, A));
            // Bound with a plain string description and no attributes, so it is a local setting
            // and not admin-only. Revision 11 forces it to false.
            DumpModel = c.Bind("99 - Outils", "DumpModel", false,
                "Écrit une fois par version le squelette, le maillage et les animations du loup dans "
                + "BepInEx/config/Hati/dump (pour préparer de nouvelles animations). Réglage local.");
            // Réglages locaux : chaque joueur les ajuste sur sa propre machine.
            HowlScreenVeil = c.Bind("5 - Hurlement", "ScreenVeil", true,
                "Voile rouge sombre au bord de l'écran quand il hurle près de vous. Réglage local.");
            // Bound without A, so the setting stays per-machine while still clamped to 0 to 1.
            HowlVolume = c.Bind("5 - Hurlement", "HowlVolume", 1f,
                new ConfigDescription(
                    "Volume du cri (1 = le plus fort possible, deux voix empilées, octave grave, échos). Réglage local.",
                    new AcceptableValueRange<float>(0f, 1f)));
            ShockShare = c.Bind("5 - Hurlement", "ShockShare", 0.3f,
                new ConfigDescription("Dégâts de l'onde, en part de la morsure.", null, A));
            FearSeconds = c.Bind("5 - Hurlement", "FearSeconds", 8f,
                new ConfigDescription("Durée de l'Effroi (s) (redémarrage requis).", null, A));
            FearStaminaRegen = c.Bind("5 - Hurlement", "FearStaminaRegen", 0.7f,
                new ConfigDescription("Multiplicateur de régénération d'endurance sous Effroi (redémarrage requis).", null, A));
            TorchLockout = c.Bind("5 - Hurlement", "TorchLockoutSeconds", 5f,
                new ConfigDescription("Délai avant de pouvoir rééquiper une torche (s).", null, A));
            WildFireSeconds = c.Bind("5 - Hurlement", "NonPlayerFireSeconds", 90f,
                new ConfigDescription(
                    "Durée d'extinction des feux qui ne sont pas des constructions de joueur (s).",
                    null, A));
            // The default list holds only "Torch"; more prefab names can be added, separated by
            // commas.
            LightItems = c.Bind(
                "5 - Hurlement", "LightItems", "Torch",
                new ConfigDescription(
                    "Objets tenus en main éteints par le hurlement (noms de prefab, séparés par des virgules).",
                    null, A));

            InsomniaWeight = c.Bind("6 - Ciblage", "InsomniaWeight", 1f,
                new ConfigDescription(
                    "Poids du retard au coucher : chance d'être ciblé = 1 + poids × retard. Retard : +1 au dernier couché d'une nuit dormie (−1 aux autres), +1 à qui reste debout pendant que d'autres attendent au lit.",
                    null, A));
            DeathGraceSeconds = c.Bind("6 - Ciblage", "DeathGraceSeconds", 300f,
                new ConfigDescription("Un joueur mort depuis moins longtemps n'est pas ciblé (s).", null, A));
            BlockDuringRaids = c.Bind("6 - Ciblage", "BlockDuringRaids", true,
                new ConfigDescription("Pas d'apparition pendant un raid vanilla en cours.", null, A));
            BossFightRange = c.Bind("6 - Ciblage", "BossFightRange", 150f,
                new ConfigDescription("Pas d'apparition si un boss vanilla est vivant à cette distance de la cible (m).",
                    null, A));
            PackHuntsLivestock = c.Bind("7 - Meute et ambiance", "PackHuntsLivestock", true,
                new ConfigDescription("Si personne n'est dehors, la meute s'en prend aux animaux apprivoisés.",
                    null, A));
            LivestockRange = c.Bind("7 - Meute et ambiance", "LivestockRange", 45f,
                new ConfigDescription("Distance de détection du bétail par la meute (m).", null, A));
            // Bound without A, so each machine picks its own music.
            MusicName = c.Bind(
                "7 - Meute et ambiance", "MusicName", "",
                "Musique de la chasse (nom d'une musique du jeu). Vide = choix automatique ; les noms disponibles sont dans le journal.");

            FieldMist = c.Bind("7 - Meute et ambiance", "HuntMist", true,
                "Brume légère au ras du sol autour de toi pendant la chasse et l'éclipse. Réglage local.");
            CleanIdles = c.Bind(
                "7 - Meute et ambiance", "NoDogIdles", true,
                "Hati et sa meute gardent les animations du loup d'origine, sans ses attentes de chien domestique (se gratter, s'étirer, manger) : à la place, il reste debout à respirer et à regarder autour de lui. Pris en compte au lancement du jeu. Réglage local.");
            BossSkin = c.Bind(
                "7 - Meute et ambiance", "BossSkin", true,
                "Peau de boss : pelage repeint (Hati : runes gravées ; Sköll : fissures de braise ; Mánagarmr : les deux), grands crocs, griffes, collier de fer clouté avec une chaîne brisée ; cornes, plaque frontale, épaulières et pointes de queue pour Sköll et Mánagarmr. Pris en compte au lancement du jeu. Réglage local.");
            BossRunes = c.Bind(
                "7 - Meute et ambiance", "BossRunes", true,
                "Runes et croissant de lune gravés sur Hati (bleu pâle), fissures de braise sur Sköll (orange), les deux sur Mánagarmr : elles s'allument pendant la chasse et flamboient pendant le hurlement. Pris en compte au lancement du jeu. Réglage local.");
            NewLeaps = c.Bind(
                "7 - Meute et ambiance", "NewLeaps", true,
                "Bond, saut en arrière et souffle de givre refaits. Bond et repli : préparation ramassée, détente des pattes arrière, corps qui suit la trajectoire, réception l'avant puis l'arrière avec compression et petit rebond. Souffle : il inspire, se met en garde gueule grande ouverte, puis souffle sans bouger les pattes en balayant de la tête les joueurs devant lui ; le givre sort de sa gueule et les dégâts suivent l'axe de la tête. false = anciennes poses. Réglage local.");
            // Revision 11 forces this to false even on files that had it enabled.
            ProceduralAnim = c.Bind(
                "7 - Meute et ambiance", "ProceduralAnimations", false,
                "Expérimental, déconseillé : remplace toutes les animations du loup par des animations calculées en direct. false = animations d'origine (recommandé). Réglage local.");
            FootIK = c.Bind(
                "7 - Meute et ambiance", "FootPlacement", true,
                "Les pattes de Hati se posent sur le relief (pentes, rochers, marches) au lieu de flotter ou de s'enfoncer ; son corps s'incline avec la pente. Réglage local.");
            FootIKMax = c.Bind(
                "7 - Meute et ambiance", "FootPlacementMax", 0.4f,
                new ConfigDescription(
                    "Correction maximale d'une patte, en part de sa longueur (au-delà, elle ne cherche plus le sol). Réglage local.",
                    new AcceptableValueRange<float>(0.05f, 0.6f)));
            // Moon visuals are local. BloodMoonSize is an apparent diameter in degrees with no
            // range.
            MoonDisc = c.Bind(
                "7 - Meute et ambiance", "BloodMoonDisc", true,
                "Pendant la chasse, la lune devient rouge sang, puis noire cerclée de feu pendant l'éclipse. Réglage local.");
            MoonSize = c.Bind(
                "7 - Meute et ambiance", "BloodMoonSize", 5.2f,
                "Diamètre apparent du disque rouge en degrés : à ajuster s'il ne recouvre pas exactement la lune du jeu. Réglage local.");
            GhostOpacity = c.Bind(
                "7 - Meute et ambiance", "WatcherShadowOpacity", 0.18f,
                new ConfigDescription(
                    "Opacité de l'ombre du loup quand il guette au loin (0 = seulement les yeux, 1 = silhouette pleine). Elle pâlit encore avec la distance. Réglage local.",
                    new AcceptableValueRange<float>(0f, 1f)));
            GlowThroughLeaves = c.Bind(
                "7 - Meute et ambiance", "EyeGlowThroughLeaves", 0.35f,
                new ConfigDescription(
                    "Part de la lueur des yeux qui perce le feuillage (jamais le relief, les troncs ni les constructions). 0 = aucune. Réglage local.",
                    new AcceptableValueRange<float>(0f, 1f)));

            // Parsed by ParseRecipe. Each chunk has no perLevel part, so ParseRecipe gives 0 per
            // level for these ingredients.
            GleipnirRecipe = c.Bind(
                "8 - Objets", "GleipnirRecipe", "Feathers:10,LinenThread:5,Obsidian:5,LeatherScraps:10,Ooze:5,Honey:5",
                new ConfigDescription("Recette de Gleipnir (objet:quantité). Redémarrage requis.", null, A));
            GleipnirStation = c.Bind("8 - Objets", "GleipnirStation", "forge",
                new ConfigDescription("Atelier de Gleipnir.", null, A));
            GleipnirSeconds = c.Bind("8 - Objets", "GleipnirSeconds", 8f,
                new ConfigDescription("Durée de l'entrave (s).", null, A));
            GleipnirHealth = c.Bind("8 - Objets", "GleipnirHealthThreshold", 0.25f,
                new ConfigDescription("Gleipnir ne prend que sous cette fraction de PV.", null, A));
            GleipnirDamageBonus = c.Bind("8 - Objets", "GleipnirDamageBonus", 0.25f,
                new ConfigDescription("Dégâts supplémentaires subis par Hati entravé.", null, A));
            GleipnirRange = c.Bind("8 - Objets", "GleipnirRange", 12f,
                new ConfigDescription("Portée de Gleipnir (m).", null, A));
            SunstoneRecipe = c.Bind(
                "8 - Objets", "SunstoneRecipe", "Crystal:3,SurtlingCore:2,Resin:5",
                new ConfigDescription("Recette du Sólarsteinn. Redémarrage requis.", null, A));
            SunstoneStation = c.Bind("8 - Objets", "SunstoneStation", "piece_workbench",
                new ConfigDescription("Atelier du Sólarsteinn.", null, A));
            SunstoneStun = c.Bind("8 - Objets", "SunstoneStunSeconds", 2f,
                new ConfigDescription("Étourdissement (s).", null, A));
            SunstoneReveal = c.Bind("8 - Objets", "SunstoneRevealSeconds", 20f,
                new ConfigDescription("Durée de la révélation (s).", null, A));
            SunstoneRange = c.Bind("8 - Objets", "SunstoneRange", 30f,
                new ConfigDescription("Portée du Sólarsteinn (m).", null, A));
            EyeRecipe = c.Bind(
                "8 - Objets", "EyeRecipe", "TrophyHati:1,Honey:5,Crystal:1",
                new ConfigDescription("Recette de l'Œil de Hati. Redémarrage requis.", null, A));
            EyeStation = c.Bind("8 - Objets", "EyeStation", "piece_cauldron",
                new ConfigDescription("Atelier de l'Œil de Hati.", null, A));
            EyeAmount = c.Bind("8 - Objets", "EyeAmount", 3,
                new ConfigDescription("Doses par fabrication.", null, A));
            EyeSeconds = c.Bind("8 - Objets", "EyeSeconds", 300f,
                new ConfigDescription("Durée de l'Œil de Hati (s). Redémarrage requis.", null, A));
            // Revisions 4 and 6 each reset this entry to its default.
            CapeRecipe = c.Bind(
                "8 - Objets", "CapeRecipe", "HatiPelt:4:2,WolfPelt:4:2,Silver:6:2",
                new ConfigDescription("Recette de la Cape de Hati (objet:quantité:par niveau). Redémarrage requis.", null, A));
            CapeStation = c.Bind("8 - Objets", "CapeStation", "piece_workbench",
                new ConfigDescription("Atelier de la cape.", null, A));
            CapeSneak = c.Bind("8 - Objets", "CapeSneakBonus", 15f,
                new ConfigDescription("Bonus de Discrétion de la cape. Redémarrage requis.", null, A));
            SkollCapeRecipe = c.Bind(
                "8 - Objets", "SkollCapeRecipe", "SkollPelt:4:2,HatiPelt:2:1,SurtlingCore:2:1",
                new ConfigDescription("Recette de la Cape de Sköll, résistante au feu (objet:quantité:par niveau), au même atelier que la Cape de Hati. Redémarrage requis.", null, A));
            // The three comma-separated counts are not parsed in this file.
            ArmorPelts = c.Bind(
                "8a - Armure de Hati", "PeltsHelmChestLegs", "4,6,5",
                new ConfigDescription(
                    "Fourrures de Hati pour fabriquer heaume, cuirasse, jambières avec la recette « fourrure » (l'autre recette prend la pièce du palier précédent). Redémarrage requis.", null, A));
            SetSpeedDay = c.Bind("8a - Armure de Hati", "SetSpeedDayPercent", 7f,
                new ConfigDescription(
                    "Ensemble complet : vitesse en plus le jour (%). Les pièces n'ont aucun malus de vitesse.", new AcceptableValueRange<float>(0f, 100f), A));
            SetSpeedNight = c.Bind("8a - Armure de Hati", "SetSpeedNightPercent", 15f,
                new ConfigDescription("Ensemble complet : vitesse en plus la nuit (%).", new AcceptableValueRange<float>(0f, 100f), A));
            SetStaminaRegenNight = c.Bind("8a - Armure de Hati", "SetStaminaRegenNightPercent", 25f,
                new ConfigDescription(
                    "Ensemble complet : endurance récupérée en plus la nuit (%).", new AcceptableValueRange<float>(0f, 200f), A));
            StepEnabled = c.Bind("8b - Pas de l’ombre", "Enabled", true,
                new ConfigDescription("Pouvoir de l'ensemble complet de l'armure de Hati : un bond à travers l'ombre.", null, A));
            // Stored as the KeyCode member name, as the description's examples LeftAlt, B and
            // Mouse3 show.
            StepKey = c.Bind("8b - Pas de l’ombre", "Key", KeyCode.LeftAlt,
                "Touche du Pas de l'ombre. Exemples : LeftAlt, B, Mouse3 (bouton latéral de la souris), JoystickButton9 (manette). Réglage local.");
            StepKeyAlt = c.Bind("8b - Pas de l’ombre", "AltKey", KeyCode.Mouse3,
                "Seconde touche (None = aucune). Réglage local.");
            StepDistance = c.Bind("8b - Pas de l’ombre", "Distance", 8f,
                new ConfigDescription("Longueur maximale du pas (m). Il s'arrête avant un mur, un tronc ou un rocher.", new AcceptableValueRange<float>(3f, 15f), A));
            StepCooldownDay = c.Bind("8b - Pas de l’ombre", "CooldownDay", 20f,
                new ConfigDescription("Recharge le jour (s).", new AcceptableValueRange<float>(2f, 120f), A));
            StepCooldownNight = c.Bind("8b - Pas de l’ombre", "CooldownNight", 12f,
                new ConfigDescription("Recharge la nuit (s).", new AcceptableValueRange<float>(2f, 120f), A));
            StepStamina = c.Bind("8b - Pas de l’ombre", "Stamina", 20f,
                new ConfigDescription("Endurance consommée (une roulade : 15).", new AcceptableValueRange<float>(0f, 100f), A));
            // Clamped to 0 to 1 second of dodge invulnerability after reappearing.
            StepInvulnAfter = c.Bind("8b - Pas de l’ombre", "InvulnerableAfter", 0.25f,
                new ConfigDescription("Invulnérabilité aux coups esquivables après la réapparition (s), en plus des 0,16 s passées dans l'ombre.", new AcceptableValueRange<float>(0f, 1f), A));

            ChainEnabled = c.Bind("9 - Sköll", "Enabled", true,
                new ConfigDescription("La chaîne des trois loups : après une victoire sur Hati, Sköll peut venir le lendemain ; après Sköll, Mánagarmr vient à coup sûr. false = Hati seul.", null, A));
            SkollChanceBase = c.Bind("9 - Sköll", "ChanceFirst", 15f,
                new ConfigDescription("Chance que Sköll vienne le lendemain de la première victoire sur Hati (%).", new AcceptableValueRange<float>(0f, 100f), A));
            // Clamped to 0 to 100 points added per Hati victory that is not followed by Sköll.
            SkollChanceStep = c.Bind("9 - Sköll", "ChancePerKill", 15f,
                new ConfigDescription("Points de chance en plus par victoire sur Hati sans venue de Sköll (15, 30, 45… jusqu'à 100 %).", new AcceptableValueRange<float>(0f, 100f), A));
            // Clamped to 0.3 to 0.7 of the day, which keeps his arrival before the 0.75 departure
            // mentioned in the description.
            SkollArriveAt = c.Bind("9 - Sköll", "ArriveAt", 0.5f,
                new ConfigDescription("Heure de son arrivée, en fraction du jour (0,5 = midi). Il repart au coucher du soleil (0,75).", new AcceptableValueRange<float>(0.3f, 0.7f), A));
            // Per-tier multipliers on Hati's health. Values use dots as decimals because TierValue
            // splits on commas and parses with the invariant culture.
            SkollHealthByTier = c.Bind("9 - Sköll", "HealthMultiplierByTier", "1.25,1.4,1.25,1.25,1.25,1.25,1.5,1.4,1.35",
                new ConfigDescription("PV par rapport à Hati au même palier, pour T0 à T8 (1.0.4 : environ 3 min 45 en solo jusqu'à T5, 5 min 15 à 5 min 45 ensuite).", null, A));
            SkollDamageByTier = c.Bind("9 - Sköll", "DamageMultiplierByTier", "1.1,1.1,1.1,0.95,1.1,1.1,1.05,1.1,1.05",
                new ConfigDescription("Dégâts par rapport à Hati au même palier, pour T0 à T8 (une morsure enlève ~33 % de la vie jusqu'à T5, ~35-42 % ensuite ; T3 plus bas : son feu n'est pas freiné par l'armure de loup, le givre de Hati si).", null, A));
            SkollMaxHitByTier = c.Bind(
                "9 - Sköll", "MaxHitPercentByTier", "40,40,40,45,45,45,45,45,45",
                new ConfigDescription(
                    "Plafond d'un coup de Sköll et de sa meute, en % de la vie max du joueur touché, pour T0 à T8 (sans plafond : ~48 % en T1 et ~45 % en T2 avec l'équipement du palier précédent, ~33 % équipé). 0 = pas de plafond.",
                    null, A));
            SkollScale = c.Bind("9 - Sköll", "ScaleMultiplier", 1.1f,
                new ConfigDescription("Taille par rapport à Hati. Redémarrage requis.", null, A));
            FireFieldSeconds = c.Bind("9 - Sköll", "BurningGroundSeconds", 5f,
                new ConfigDescription("Durée du sol brûlant (souffle de flammes), du cercle de feu (bond) et des fissures de lave (piétinement), en secondes.",
                    new AcceptableValueRange<float>(1f, 15f), A));
            ManagarmrDelayDays = c.Bind("9 - Mánagarmr", "DaysAfterSkoll", 3,
                new ConfigDescription("Jours entre la victoire sur Sköll et la venue de Mánagarmr (il arrive au crépuscule du dernier). Présages : des loups hurlent en plein jour l'avant-veille, le soleil et la lune pâles ensemble la veille.", new AcceptableValueRange<int>(1, 10), A));
            ManagarmrArriveAt = c.Bind("9 - Mánagarmr", "ArriveAt", 0.7f,
                new ConfigDescription("Heure de son arrivée, en fraction du jour (0,7 = crépuscule ; la nuit tombe à 0,75).", new AcceptableValueRange<float>(0.55f, 0.74f), A));
            // Read through StanceThresholds, which keeps only the values strictly between 0 and 1
            // and sorts them from highest to lowest.
            ManagarmrStances = c.Bind("9 - Mánagarmr", "StanceSwitchAt", "0.75,0.5,0.25",
                new ConfigDescription("Fractions de PV où il change de posture (glace ↔ feu). En glace, ses runes s'allument et il craint le feu ; en feu, ses braises s'allument et il craint le givre.", null, A));
            ManagarmrHealthByTier = c.Bind("9 - Mánagarmr", "HealthMultiplierByTier", "1.8,2,1.8,1.9,1.9,1.9,2,1.95,1.9",
                new ConfigDescription("PV par rapport à Hati au même palier, pour T0 à T8 (1.0.4 : la finale, longue : 5 min 30 en solo jusqu'à T5, 7 à 8 min ensuite ; 3 min 30 à 5 min à deux).", null, A));
            ManagarmrDamageByTier = c.Bind("9 - Mánagarmr", "DamageMultiplierByTier", "1.1,1.15,1.1,1.05,1.1,1.15,1.1,1.1,1.05",
                new ConfigDescription("Dégâts par rapport à Hati au même palier, pour T0 à T8 (une morsure enlève ~35-40 % de la vie : long, mais pas brutal).", null, A));
            ManagarmrSoulHeal = c.Bind("9 - Mánagarmr", "SoulHealPercent", 15f,
                new ConfigDescription("PV rendus par le premier joueur mort (%), dégressif comme pour Hati.", null, A));
            ManagarmrEclipseAt = c.Bind("9 - Mánagarmr", "EclipseAtHealth", 0.75f,
                new ConfigDescription("Il avale la lune plus tôt.", null, A));
            ManagarmrMaxHitByTier = c.Bind(
                "9 - Mánagarmr", "MaxHitPercentByTier", "40,40,40,45,45,45,45,45,45",
                new ConfigDescription(
                    "Plafond d'un coup de Mánagarmr et de sa meute, en % de la vie max du joueur touché, pour T0 à T8 (sans plafond : ~51 % en T1 et ~45 % en T2 avec l'équipement du palier précédent, ~35 % équipé). 0 = pas de plafond.",
                    null, A));
            ManagarmrScale = c.Bind("9 - Mánagarmr", "ScaleMultiplier", 1.25f,
                new ConfigDescription("Taille par rapport à Hati.", null, A));

            // Admin-only flag that opens the hati_* commands to non-admin clients.
            AllowClientCommands = c.Bind("10 - Debug", "AllowClientCommands", false,
                new ConfigDescription(
                    "Autorise les commandes hati_* venant d'un client non admin.",
                    null, A));
            VerboseLog = c.Bind("10 - Debug", "VerboseLog", true, "Journal détaillé dans LogOutput.log.");
            // Starts at 0 on a new file, so every migration block runs once. On a fresh file they
            // only set entries to the defaults they already hold, or find no match with the listed
            // strings, and the net effect is raising the counter to 17.
            ConfigRevision = c.Bind("10 - Debug", "ConfigRevision", 0,
                "Ne pas modifier : sert à appliquer les nouveaux réglages par défaut après une mise à jour.");
            // The blocks form an ordered chain: each one runs when the counter is below its number
            // and then raises it to that number. A file saved at revision 5 therefore runs blocks
            // 6 to 17 in order, once each, and a file at 17 runs none.
            if (ConfigRevision.Value < 3)
            {
                // 1.0.3 : agressivité du veilleur.
                foreach (ConfigEntryBase e in new ConfigEntryBase[]
                         { AggroBase, AggroPerNight, AggroMax, AttackBase, AttackPerNight })
                    e.BoxedValue = e.DefaultValue;
                // The counter is raised right after its block, so the reset is not applied again
                // on a later launch.
                ConfigRevision.Value = 3;
            }
            if (ConfigRevision.Value < 4)
            {
                // Recettes de cape : reset unique vers les nouveaux défauts.
                CapeRecipe.BoxedValue = CapeRecipe.DefaultValue;
                // Unlike the string-matching blocks, this one resets CapeRecipe unconditionally,
                // discarding any custom recipe.
                ConfigRevision.Value = 4;
            }
            if (ConfigRevision.Value < 5)
            {
                // Vitesse de nuit de l'ensemble : retour au défaut.
                SetSpeedNight.BoxedValue = SetSpeedNight.DefaultValue;
                // SetSpeedNight is reset unconditionally, whatever the saved value.
                ConfigRevision.Value = 5;
            }
            if (ConfigRevision.Value < 6)
            {
                // 1.1.8 : recette de Cape de Hati (4/4/6).
                CapeRecipe.BoxedValue = CapeRecipe.DefaultValue;
                // A second unconditional reset of CapeRecipe, which applies to files saved at
                // revision 4 or 5.
                ConfigRevision.Value = 6;
            }
            if (ConfigRevision.Value < 7)
            {
                // Vitesses de l'ensemble : retour aux défauts.
                SetSpeedDay.BoxedValue = SetSpeedDay.DefaultValue;
                // Both set speeds go back to their defaults together.
                SetSpeedNight.BoxedValue = SetSpeedNight.DefaultValue;
                ConfigRevision.Value = 7;
            }
            if (ConfigRevision.Value < 8)
            {
                // GroupPackWolves is reset unconditionally to its default of 0.
                GroupPackWolves.BoxedValue = GroupPackWolves.DefaultValue;
                ConfigRevision.Value = 8;
            }
            if (ConfigRevision.Value < 9)
            {
                // Rancune : retour aux défauts.
                foreach (ConfigEntryBase e in new ConfigEntryBase[]
                         { GrudgeHealthPercent, GrudgeDamagePercent, GrudgeMax })
                    e.BoxedValue = e.DefaultValue;
                // The three grudge entries are reset for files below revision 9.
                ConfigRevision.Value = 9;
            }
            if (ConfigRevision.Value < 10)
            {
                // Files saved at revision 9 also get the same three grudge entries reset to their
                // defaults.
                foreach (ConfigEntryBase e in new ConfigEntryBase[]
                         { GrudgeHealthPercent, GrudgeDamagePercent, GrudgeMax })
                    e.BoxedValue = e.DefaultValue;
                ConfigRevision.Value = 10;
            }
            if (ConfigRevision.Value < 11)
            {
                // 1.2.3 : animations procédurales désactivées par défaut ; on repart
                // des défauts pour que l'ancien réglage « actif » ne soit pas conservé.
                ProceduralAnim.Value = false;
                // These values match the defaults bound above; assigning Value sets them directly
                // instead of through BoxedValue.
                CleanIdles.Value = true;
                NewLeaps.Value = true;
                DumpModel.Value = false;
                // Block 11 ends with the counter at 11.
                ConfigRevision.Value = 11;
            }
            if (ConfigRevision.Value < 12)
            {
                // Éclipse de Mánagarmr : retour au défaut.
                ManagarmrEclipseAt.BoxedValue = ManagarmrEclipseAt.DefaultValue;
                // ManagarmrEclipseAt is reset unconditionally to 0.75.
                ConfigRevision.Value = 12;
            }
            if (ConfigRevision.Value < 13)
            {
                // Seul l'ancien défaut non modifié est effacé.
                if ((TierHealth.Value ?? "").Replace(" ", "") == "400,900,1800,3000,4500,6500,9000,12000,15000")
                    TierHealth.BoxedValue = TierHealth.DefaultValue;
                // Block 13 resets TierHealth only when the saved text, with spaces removed, equals
                // the listed string exactly; any other value is kept.
                ConfigRevision.Value = 13;
            }
            if (ConfigRevision.Value < 14)
            {
                // Temps de combat : seuls les défauts d'usine non modifiés sont effacés.
                string v = (TierHealth.Value ?? "").Replace(" ", "");
                // The two listed strings are compared after stripping spaces, and either one
                // resets TierHealth.
                if (v == "400,900,1800,3000,4500,6500,9000,12000,15000"
                    || v == "400,2500,5000,7500,10000,12500,25000,47000,58750")
                    TierHealth.BoxedValue = TierHealth.DefaultValue;
                // TierBite is reset only on an exact match with the listed string.
                if ((TierBite.Value ?? "").Replace(" ", "") == "25,35,50,65,80,95,110,125,140")
                    TierBite.BoxedValue = TierBite.DefaultValue;
                ConfigRevision.Value = 14;
            }
            if (ConfigRevision.Value < 15)
            {
                // 1.3.2 : rééquilibrage par les simulations (paliers, morsures, âmes, rancune, finale).
                Reset(TierHealth, "400,900,1800,3000,4500,6500,9000,12000,15000",
                    "400,2500,5000,7500,10000,12500,25000,47000,58750",
                    "400,3750,7500,11250,15000,18750,37500,47000,58750");
                // Goes through Reset, which turns commas into dots on both sides, so these list
                // strings still match their saved form.
                Reset(TierBite, "25,35,50,65,80,95,110,125,140", "25,60,95,120,150,165,190,220,250");
                // Only one candidate is listed, so a pack-health list edited by hand stays as it
                // is.
                Reset(TierPackHealth, "60,120,200,320,450,600,800,1000,1200");
                Reset(GrudgeHealthPercent, "15");
                Reset(GrudgeDamagePercent, "10");
                // Float entries are compared by their printed form: a saved 25 prints as "25" and
                // matches, while 25.5 does not.
                Reset(ManagarmrSoulHeal, "25");
                ConfigRevision.Value = 15;
            }
            if (ConfigRevision.Value < 16)
            {
                // 1.3.3 : les anciens défauts des paliers sont effacés.
                ResetKeepCommas(TierHealth, "400,900,1800,3000,4500,6500,9000,12000,15000",
                    "400,2500,5000,7500,10000,12500,25000,47000,58750",
                    "400,3750,7500,11250,15000,18750,37500,47000,58750",
                    "400,2500,4200,6400,8500,11000,15500,19000,21500");
                // ResetKeepCommas compares the list strings literally, apart from spaces.
                ResetKeepCommas(TierBite, "25,35,50,65,80,95,110,125,140", "25,60,95,120,150,165,190,220,250",
                    "25,68,95,132,147,155,185,217,225");
                // Only this exact count list is replaced by the new default.
                ResetKeepCommas(TierPackCount, "1,2,2,3,3,3,4,4,4");
                ConfigRevision.Value = 16;
            }
            if (ConfigRevision.Value < 17)
            {
                // 1.3.5 : les anciens défauts d'ArrivalAt (0,4) et de MinHuntSeconds (120)
                // passent aux nouveaux.
                if (Math.Abs(WatchStart.Value - 0.4f) < 0.001f)
                    WatchStart.BoxedValue = WatchStart.DefaultValue;
                // Floats are compared within 0.001 rather than with ==, so a saved 0.4 or 120 that
                // does not round-trip exactly as a float still matches and is reset.
                if (Math.Abs(MinHuntSeconds.Value - 120f) < 0.001f)
                    MinHuntSeconds.BoxedValue = MinHuntSeconds.DefaultValue;
                ConfigRevision.Value = 17;
            }
        }

        /// <summary>Seuils de changement de posture de Mánagarmr, du plus haut au plus bas.</summary>
        public static float[] StanceThresholds()
        {
            // A null entry, before Bind, is treated as an empty string, so the method works even
            // before binding.
            string s = ManagarmrStances?.Value ?? "";
            // String equality against the last source returns the cached array without reparsing.
            if (s == _stanceSrc)
                return _stances;
            _stanceSrc = s;
            // Each piece is trimmed and parsed with the invariant culture. Unparseable text
            // becomes -1 so that the filter drops it, and only values strictly between 0 and 1 are
            // kept. For example, "0.5, 1, abc, 0.8" becomes [0.8, 0.5], and an empty string
            // becomes an empty array.
            _stances = (s.Split(',')
                .Select(x => float.TryParse(x.Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float v) ? v : -1f)
                .Where(v => v > 0f && v < 1f)
                .OrderByDescending(v => v).ToArray());
            // The same array instance is returned on later calls until ManagarmrStances changes.
            return _stances;
        }

        /// <summary>Valeur d’un palier dans une entrée en liste (« 400,900,… ») ; au-delà de la liste, la dernière valeur.</summary>
        public static float TierValue(ConfigEntry<string> entry, int tier, float fallback)
        {
            // Splits on commas, trims each piece and drops empty ones, so "400,,900, " yields two
            // values. A null entry value counts as an empty list.
            string[] v = (entry.Value ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            // An empty list returns the caller's fallback instead of indexing into the array.
            if (v.Length == 0) return fallback;
            // Clamps the index into the list: with 9 values, tier 12 uses index 8 and tier -2 uses
            // index 0.
            int i = Math.Max(0, Math.Min(tier, v.Length - 1));
            // Parses with the invariant culture, so "1.25" reads as 1.25 whatever the machine's
            // locale; text that does not parse returns the fallback.
            return float.TryParse(v[i], NumberStyles.Float,
                CultureInfo.InvariantCulture, out float r) ? r : fallback;
        }

        /// <summary>Recette au format "Prefab:quantité:pourNiveau,…".</summary>
        public static List<(string prefab, int amount, int perLevel)> ParseRecipe(string s)
        {
            // A null string is treated as empty, and an empty string yields an empty list because
            // its single chunk has no colon.
            List<(string, int, int)> list = new List<(string, int, int)>();
            foreach (string chunk in (s ?? "").Split(','))
            {
                // The chunk is split on colons: "HatiPelt:4:2" gives three parts, while
                // "Feathers:10" gives two.
                string[] parts = chunk.Split(':');
                // Chunks without a colon, or with a blank prefab name, are skipped silently.
                if (parts.Length < 2 || parts[0].Trim().Length == 0) continue;
                // A failed parse leaves amount at 0, which the Max below raises to 1, so "Ooze:x"
                // becomes 1 Ooze.
                int.TryParse(parts[1].Trim(), out int amount);
                int perLevel = 0;
                // With no third part, perLevel stays 0; a negative value is floored to 0 below.
                if (parts.Length > 2) int.TryParse(parts[2].Trim(), out perLevel);
                // The prefab name is trimmed. Examples: "HatiPelt:4:2" gives ("HatiPelt", 4, 2)
                // and "Silver:0:-3" gives ("Silver", 1, 0).
                list.Add((parts[0].Trim(), Math.Max(1, amount), Math.Max(0, perLevel)));
            }
            // Chunks are kept in the order written, and a repeated prefab is added once for each
            // occurrence.
            return list;
        }

        /// <summary>L'objet tenu est-il une flamme éteinte par le hurlement (liste LightItems).</summary>
        public static bool IsLightItem(string prefabName)
        {
            // Null or empty prefab names never match.
            if (string.IsNullOrEmpty(prefabName)) return false;
            // List entries are trimmed and compared ignoring case, so "torch" matches an entry
            // written " Torch". The prefabName argument itself is not trimmed.
            return (LightItems.Value ?? "").Split(',').Any(s =>
                s.Trim().Equals(prefabName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
