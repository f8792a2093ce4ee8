/*
 * Sets up a Valheim boss mod built on BepInEx, Harmony and Jotunn. Awake binds the config,
 * registers French and English strings, applies Harmony patches one class at a time, and waits for
 * Jotunn's vanilla-creatures event before building any creature. At that point RegisterCreatures
 * reads the vanilla wolf's attack items to get a base bite value and scaled attack clones. It then
 * builds Hati, Sköll and Mánagarmr through MakeWolf and Setup, plus a loot-free shadow wolf, and
 * stores the prefabs in HatiSpawner's static fields. Last, it registers the Dread stamina debuff
 * and stores its hash in FearHash.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections.Generic;
using UnityEngine;

namespace Hati
{
    /// <summary>
    /// Jotunn's network attributes require every peer to have the mod, compare versions down to the
    /// patch number, and always use admin-only config synchronization.
    /// </summary>
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class HatiPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid also serves as the Harmony instance id in PatchSafely.
        /// </summary>
        public const string Guid = "zenmelia.hati";
        public const string ModName = "Hati";
        /// <summary>
        /// Version feeds the BepInPlugin attribute and the load log line, so peers must match it
        /// down to the patch number.
        /// </summary>
        public const string Version = "1.0.14";

        /// <summary>
        /// Stays 0 until AddFear runs. That only happens if RegisterCreatures finds the vanilla
        /// Wolf and nothing throws before its last step.
        /// </summary>
        internal static int FearHash;

        /// <summary>
        /// Cfg.Bind runs first because RegisterCreatures and AddFear read Cfg values. Creature work
        /// is deferred to the Jotunn event because the vanilla wolf prefab cannot be fetched yet.
        /// </summary>
        private void Awake()
        {
            Cfg.Bind(Config);
            AddLocalization();
            PatchSafely();
            // RegisterCreatures unsubscribes itself, so the creatures are built at most once per
            // session.
            CreatureManager.OnVanillaCreaturesAvailable += RegisterCreatures;
            Commands.Register();
            Log.Info($"{ModName} {Version} chargé.");
        }

        // Chaque type portant [HarmonyPatch] est patché séparément.
        // Un échec n'est JAMAIS fatal : le mod reste jouable sans la fonction.
        private static void PatchSafely()
        {
            // One Harmony instance, keyed by the plugin Guid, applies every patch class.
            var harmony = new Harmony(Guid);
            int ok = 0, ko = 0;
            // Scans every type in this assembly. Patching per class means one broken target only
            // disables its own feature.
            foreach (var t in typeof(HatiPlugin).Assembly.GetTypes())
            {
                // Passing false for inherit means only classes that carry [HarmonyPatch]
                // themselves are patched.
                if (t.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
                // If five classes qualify and one throws, the other four are still applied and the
                // summary logs 4 applied and 1 failed.
                try { harmony.PatchAll(t); ok++; }
                catch (System.Exception e)
                {
                    ko++;
                    // GetBaseException unwraps the innermost error, so the log shows the root
                    // cause rather than a reflection wrapper.
                    Log.Error("Patch " + t.Name + " impossible (fonction désactivée) : " + e.GetBaseException().Message);
                }
            }
            Log.Info($"Patchs : {ok} appliqués, {ko} en échec.");
        }

        private void RegisterCreatures()
        {
            // The handler unsubscribes before the try block, so a failure below still cannot
            // trigger a second build.
            CreatureManager.OnVanillaCreaturesAvailable -= RegisterCreatures;
            try
            {
                // Items are registered first and stay registered even if the Wolf prefab turns out
                // to be missing.
                HatiItems.Register();
                var wolf = CreatureManager.Instance.GetCreaturePrefab("Wolf");
                // If the wolf is missing, the method returns before anything else is built,
                // including the Dread effect, so FearHash stays 0.
                if (!wolf)
                {
                    Log.Error("Prefab vanilla 'Wolf' introuvable : Hati désactivé.");
                    return;
                }
                var wolfHum = wolf.GetComponent<Humanoid>();

                // Clones d'attaques vanilla, scalés, par préfixe (un jeu par créature).
                List<GameObject> Attacks(string prefix, float scale)
                {
                    // Builds one clone set per call. The prefix keeps the names distinct, so a
                    // vanilla item "X" becomes "Hati_X", "HatiSkoll_X" or "HatiMana_X", and each
                    // wolf keeps its own scaled ranges.
                    var list = new List<GameObject>();
                    foreach (var item in wolfHum.m_defaultItems)
                    {
                        // Empty slots in the vanilla default-item array are skipped, so the list
                        // can be shorter than that array.
                        if (!item) continue;
                        var cust = new CustomItem(prefix + item.name, item.name);
                        // Only the new CustomItem's shared data is passed to ScaleAttack.
                        ScaleAttack(cust.ItemDrop.m_itemData.m_shared, scale);
                        ItemManager.Instance.AddItem(cust);
                        list.Add(cust.ItemPrefab);
                    }
                    return list;
                }

                // Morsure de base = morsure du vrai loup, lue sur le prefab vanilla (70 à défaut).
                float vanillaBite = 0f;
                // Reads the vanilla wolf prefab's own items, not the scaled clones, so BaseBite
                // does not depend on Cfg.Scale.
                foreach (var item in wolfHum.m_defaultItems)
                {
                    var drop = item ? item.GetComponent<ItemDrop>() : null;
                    if (drop) vanillaBite = Mathf.Max(vanillaBite, drop.m_itemData.m_shared.m_damages.GetTotalDamage());
                }
                // vanillaBite holds the highest total damage among the vanilla wolf's default
                // items. It falls back to 70 when none has an ItemDrop or every total is zero. For
                // example, bites of 20 and 30 give a BaseBite of 30, not 50.
                HatiController.BaseBite = vanillaBite > 0f ? vanillaBite : 70f;
                // Hati uses the configured scale as is. The other two multiply it by their own
                // factor.
                var atk = Attacks("Hati_", Cfg.Scale.Value);
                Log.Info($"Morsure du loup vanilla : {HatiController.BaseBite:0.#}, {atk.Count} attaques clonées par loup.");

                // Hati réel (boss, arène)
                HatiSpawner.HatiPrefab = MakeWolf(ModName, "$hati_name", WolfKind.Hati, atk, Cfg.Scale.Value, "TrophyHati");
                // Only Hati's prefab and its attack list are passed to HatiDump.
                HatiDump.Write(HatiSpawner.HatiPrefab, atk);

                // Sköll — le Loup du Soleil : clones d'attaques à SA taille.
                float skollScale = Cfg.Scale.Value * Mathf.Max(0.5f, Cfg.SkollScale.Value);
                // The Sköll factor is clamped to at least 0.5. With Scale 1.6 and SkollScale 0.3
                // the result is 1.6 × 0.5 = 0.8, while SkollScale 1.25 gives 2.0. The clones are
                // scaled to match the body.
                HatiSpawner.SkollPrefab = MakeWolf("Hati_Skoll", "$hati_skoll", WolfKind.Skoll,
                    Attacks("HatiSkoll_", skollScale), skollScale, "TrophySkoll");

                // Mánagarmr — le Chien de la Lune.
                float manaScale = Cfg.Scale.Value * Mathf.Max(0.5f, Cfg.ManagarmrScale.Value);
                // Same clamp as Sköll. With Scale 2 and ManagarmrScale 0.4 the result is 2 × 0.5 =
                // 1.0.
                HatiSpawner.ManaPrefab = MakeWolf("Hati_Managarmr", "$hati_managarmr", WolfKind.Mana,
                    Attacks("HatiMana_", manaScale), manaScale, "TrophyManagarmr");

                // L'Ombre (Skuggi) : son propre monstre, sans butin.
                var shadowCfg = new CreatureConfig { Faction = Character.Faction.Boss };
                // The shadow wolf is cloned from "Wolf" in the Boss faction but gets no drop
                // configs, unlike the wolves built in MakeWolf.
                var shadow = new CustomCreature("Hati_Skuggi", "Wolf", shadowCfg);
                // Passing null attacks keeps the vanilla wolf's attacks unscaled. isHati false
                // gives 150 HP, no boss flag, 50 m senses, mass ×2 and a tinted, scaled ragdoll
                // instead of an empty death effect.
                Setup(shadow.Prefab, "$hati_skuggi", null, 1.5f, 1.15f, false);
                var shadowDrop = shadow.Prefab.GetComponent<CharacterDrop>();
                // Clears the drop table inherited from the vanilla wolf's CharacterDrop, so
                // killing the shadow yields nothing.
                if (shadowDrop) shadowDrop.m_drops.Clear();
                // ShadowWolf is added after Setup, so it sees the already adjusted Character and
                // MonsterAI values.
                shadow.Prefab.AddComponent<ShadowWolf>();
                CreatureManager.Instance.AddCreature(shadow);
                HatiSpawner.ShadowPrefab = shadow.Prefab;

                // L'Effroi (malus d'endurance)
                AddFear();
            }
            catch (System.Exception e) { Log.Error("Création de Hati impossible : " + e); }
        }

        // Loup de meute : trophée + crocs au kill
        private static GameObject MakeWolf(string name, string display, WolfKind kind,
            List<GameObject> attacks, float scale, string trophy)
        {
            // All three pack wolves drop their trophy every time, plus 6 to 10 WolfFang.
            // LevelMultiplier false keeps a starred wolf from multiplying those counts.
            var cfg = new CreatureConfig { Faction = Character.Faction.Boss };
            cfg.AddDropConfig(new DropConfig { Item = trophy, Chance = 100f, MinAmount = 1, MaxAmount = 1, LevelMultiplier = false });
            cfg.AddDropConfig(new DropConfig { Item = "WolfFang", Chance = 100f, MinAmount = 6, MaxAmount = 10, LevelMultiplier = false });
            var c = new CustomCreature(name, "Wolf", cfg);
            // isHati is true here, so each pack wolf gets 1500 HP, the boss flag, 90 m view and
            // hearing, the TrollSize path agent, mass ×25 and no ragdoll. Its speed comes from
            // Cfg.SpeedMultiplier.
            Setup(c.Prefab, display, attacks, scale, Cfg.SpeedMultiplier.Value, true, (int)kind);
            // The same kind value goes to Setup for HatiLook and to HatiController, so the look
            // and the behaviour agree on which wolf this is.
            c.Prefab.AddComponent<HatiController>().Kind = (int)kind;
            c.Prefab.AddComponent<TreePassage>();
            c.Prefab.AddComponent<HatiCombat>();
            CreatureManager.Instance.AddCreature(c);
            return c.Prefab;
        }

        // Agrandit la portée et les hitbox des attaques
        private static void ScaleAttack(ItemDrop.ItemData.SharedData sh, float s)
        {
            // Every range and size is multiplied by s. With s = 2, an attack range of 2 becomes 4
            // and a ray width of 0.5 becomes 1.
            sh.m_aiAttackRange *= s;
            sh.m_aiAttackRangeMin *= s;
            var atk = sh.m_attack;
            // The AI ranges above are scaled even when the item has no Attack.
            if (atk == null) return;
            atk.m_attackRange *= s;
            atk.m_attackHeight *= s;
            atk.m_attackOffset *= s;
            atk.m_attackRayWidth *= s;
        }

        private static void Setup(GameObject prefab, string name, List<GameObject> attacks, float scale, float speed, bool isHati, int kind = (int)WolfKind.Hati)
        {
            // Setup serves both the pack wolves and the shadow. isHati splits the stat values,
            // while tint, scale and kind come from the caller.
            var ch = prefab.GetComponent<Character>();
            ch.m_name = name;
            ch.m_boss = isHati;
            // Health is an absolute value and does not grow with scale.
            ch.m_health = isHati ? 1500f : 150f;
            // The speeds are multiplied onto the cloned wolf's values. A factor of 1.15 on a run
            // speed of 10 gives 11.5.
            ch.m_speed *= speed; ch.m_walkSpeed *= speed; ch.m_runSpeed *= speed;

            var humanoid = prefab.GetComponent<Humanoid>();
            // Default items are replaced only when a non-empty list is given. The shadow's null
            // keeps the vanilla attacks.
            if (humanoid && attacks != null && attacks.Count > 0)
            {
                humanoid.m_defaultItems = attacks.ToArray();
                // The random-weapon pool is replaced only if the vanilla wolf used one, so the
                // random pick can only draw scaled clones.
                if (humanoid.m_randomWeapon != null && humanoid.m_randomWeapon.Length > 0)
                    humanoid.m_randomWeapon = attacks.ToArray();
            }
            var ai = prefab.GetComponent<MonsterAI>();
            if (ai)
            {
                ai.m_viewRange = isHati ? 90f : 50f;
                ai.m_hearRange = isHati ? 90f : 50f;
                // Pas de fuite à faible vie.
                ai.m_fleeIfLowHealth = 0f;
                ai.m_fleeIfHurtWhenTargetCantBeReached = false;
                // Pas de crainte du feu.
                ai.m_afraidOfFire = false;
                ai.m_avoidFire = false;
                // With day despawn off, a wolf is not removed at dawn by the AI itself.
                ai.m_despawnInDay = false;
                ai.m_enableHuntPlayer = true;
                // An empty consume list and a null tamable reference mean the AI eats nothing and
                // has no taming hook.
                ai.m_consumeItems = new List<ItemDrop>();
                ai.m_tamable = null;
                ai.m_attackPlayerObjects = false;
                // The larger path agent applies to the three pack wolves only. The shadow keeps
                // the vanilla wolf agent.
                if (isHati)
                    ai.m_pathAgentType = Pathfinding.AgentType.TrollSize;
            }
            // Le loup n'est pas tamable : pas de "Nourrir" animaux.
            foreach (var t in prefab.GetComponents<Tameable>()) Object.DestroyImmediate(t);
            // Procreation is stripped as well, so these wolves never breed. DestroyImmediate
            // removes the components from the prefab right away, before it is registered.
            foreach (var p in prefab.GetComponents<Procreation>()) Object.DestroyImmediate(p);
            var rb = prefab.GetComponent<Rigidbody>();
            // Heavier bodies are pushed less by physics. ×25 applies to the pack wolves, ×2 to the
            // shadow.
            if (rb) rb.mass *= isHati ? 25f : 2f;

            // Couleur de la robe.
            Color tint = isHati ? new Color(0.27f, 0.28f, 0.36f) : new Color(0.08f, 0.08f, 0.09f);
            // The inverted flag marks the shadow variant for HatiLook. The shadow passes the
            // default kind, which is Hati.
            HatiLook.Decorate(prefab, !isHati, tint, kind);

            if (isHati)
            {
                // An empty EffectList means nothing spawns when a pack wolf dies.
                ch.m_deathEffects = new EffectList(); // pas de rag
            }
            else
            {
                // Only the shadow reaches FixRagdoll. Its owner name is the prefab name, so its
                // ragdoll clone is named after it.
                FixRagdoll(ch, prefab.name, tint, scale);
            }
            // All three axes are set to the same scale. m_syncInitialScale lets networked
            // instances carry that scale.
            prefab.transform.localScale = Vector3.one * scale;
            var z = prefab.GetComponent<ZNetView>();
            if (z) z.m_syncInitialScale = true;
        }

        // Le ragdoll vanilla est cloné en variante nommée "<owner>_ragdoll",
        // teinte de la robe de la créature, avec la peau (HatiSkin) et à l'échelle.
        private static void FixRagdoll(Character ch, string owner, Color tint, float scale)
        {
            // If there are no death effects, nothing is cloned and the creature keeps its current
            // setup.
            var fx = ch.m_deathEffects?.m_effectPrefabs;
            if (fx == null) return;
            foreach (var e in fx)
            {
                // Only death-effect entries whose prefab has a Ragdoll component are cloned. Other
                // effects stay unchanged.
                if (e == null || !e.m_prefab || !e.m_prefab.GetComponent<Ragdoll>()) continue;
                // The clone name is owner + "_ragdoll", for example "Hati_Skuggi_ragdoll" for the
                // shadow.
                var rag = PrefabManager.Instance.CreateClonedPrefab(owner + "_ragdoll", e.m_prefab);
                if (!rag) continue;
                Paint.Tint(rag, tint);
                HatiSkin.ApplyToRagdoll(rag, owner);
                // The ragdoll is scaled like the body, so a 1.5× wolf falls as a 1.5× corpse.
                rag.transform.localScale = Vector3.one * scale;
                PrefabManager.Instance.AddPrefab(rag);
                // Pointing the entry at the clone makes the death spawn the tinted, skinned
                // ragdoll instead of the vanilla one.
                e.m_prefab = rag;
            }
        }

        private static void AddFear()
        {
            // The Dread effect is a plain SE_Stats built at runtime, with no asset behind it.
            var se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = "SE_HatiFear";
            se.m_name = "$hati_fear";
            se.m_tooltip = "$hati_fear_tip";
            // Duration and regen multiplier are read once, here. Config changes made later do not
            // reach the registered effect.
            se.m_ttl = Cfg.FearSeconds.Value;
            // This is a multiplier. A value of 0.5 would halve stamina regeneration for the whole
            // duration.
            se.m_staminaRegenMultiplier = Cfg.FearStaminaRegen.Value;
            se.m_startMessageType = MessageHud.MessageType.TopLeft; // pas Center : jamais de message central
            se.m_startMessage = "$hati_fear_start";
            // The icon is borrowed from the vanilla wolf trophy when ObjectDB exists. Otherwise
            // the effect has no icon.
            var trophy = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("TrophyWolf") : null;
            var iconSprite = trophy ? trophy.GetComponent<ItemDrop>()?.m_itemData.GetIcon() : null;
            if (iconSprite) se.m_icon = iconSprite;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));
            // The hash comes from se.name, so renaming the effect also changes FearHash.
            FearHash = se.name.GetStableHashCode();
            // Effet de statut de la torche gelée.
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(TorchUi.CreateStatusEffect(), fixReference: false));
        }

        private static void AddLocalization()
        {
            // The localization object is registered with the manager first. Translations are then
            // added to that same object.
            var loc = new CustomLocalization();
            LocalizationManager.Instance.AddLocalization(loc);
            // AddTranslation takes the language by ref, so lang is reassigned before each call.
            var lang = "French";
            loc.AddTranslation(ref lang, new Dictionary<string, string>
{
["hati_name"] = "Hati Hróðvitnisson",
["hati_skuggi"] = "Ombre de Hati",
["hati_fear"] = "Effroi",
["hati_fear_tip"] = "Le cri du loup vous glace : l'endurance revient plus lentement.",
["hati_fear_start"] = "Le cri de Hati vous glace le sang.",
["hati_risk_1"] = "La lune a pris une teinte rosée... quelque chose vous observe.",
["hati_risk_2"] = "La lune rougit... il vous observe.",
["hati_risk_3"] = "La lune saigne. Rien ne lui échappe cette nuit.",
["hati_msg_hunt"] = "La lune saigne. Hati est venu.",
["hati_msg_eclipse"] = "Hati a avalé la lune.",
["hati_msg_dawn"] = "Hati s'enfuit avec l'aube... Il reviendra.",
["hati_msg_overtime"] = "Le jour se lève, mais Hati ne lâche pas sa proie !",
["hati_msg_skoll_overtime"] = "La nuit tombe, mais Sköll ne lâche pas sa proie !",
["hati_msg_mana_overtime"] = "L'aube point, mais Mánagarmr ne lâche pas sa proie !",
["hati_msg_killed"] = "Hati Hróðvitnisson se dissipe dans la brume… Il reviendra.",
["hati_torch_out"] = "Le souffle de Hati éteint votre torche.",
["hati_torch_wait"] = "Votre torche est encore glacée",
["hati_relit"] = "Vous rallumez le feu.",
["hati_relight_hint"] = "Éteint par Hati : rallumez-le à la main (touche Utiliser).",
["hati_snuffed_hover"] = "Éteint par Hati — à rallumer à la main",
["hati_torchfrozen"] = "Torche glacée",
["hati_torchfrozen_tip"] = "Le souffle de Hati a gelé votre torche : impossible de l'équiper avant la fin du compte à rebours.",
["hati_managarmr"] = "Mánagarmr, le Chien de la Lune",
["hati_msg_managarmr"] = "Le ciel se fend. Mánagarmr vient venger ses frères.",
["hati_msg_managarmr_killed"] = "Mánagarmr se dissipe dans la brume. Pour un temps, le soleil et la lune sont en paix.",
["hati_skoll"] = "Sköll, le Loup du Soleil",
["hati_msg_skoll_omen"] = "Le soleil se lève rouge sang… Quelqu'un a tué son frère.",
["hati_msg_skoll"] = "Sköll a quitté la course du soleil. Il vient venger Hati.",
["hati_msg_marked_skoll"] = "Sköll a ton odeur : c'est toi qui as porté le dernier coup à son frère.",
["hati_msg_skoll_eclipse"] = "Sköll dévore le soleil !",
["hati_msg_skoll_dusk"] = "Le soleil se couche : Sköll repart à sa poursuite.",
["hati_msg_skoll_killed"] = "Sköll se dissipe dans la brume… Très loin, quelque chose s'est réveillé.",
["hati_msg_mana_j1"] = "Des loups hurlent en plein jour…",
["hati_msg_mana_j2"] = "Le soleil et la lune se partagent le ciel, pâles comme des os. Quelque chose de plus grand approche.",
["hati_msg_mana_j3"] = "Ce soir, au crépuscule, Mánagarmr viendra.",
["hati_msg_marked_mana"] = "Mánagarmr te cherche : c'est toi qui as abattu Sköll.",
["hati_msg_mana_dawn"] = "L'aube chasse Mánagarmr… Il reviendra au crépuscule.",
["hati_msg_stance_fire"] = "Mánagarmr s'embrase !",
["hati_msg_stance_ice"] = "Mánagarmr se couvre de givre !",
["item_skoll_trophy"] = "Trophée de Sköll",
["item_skoll_trophy_desc"] = "La tête du loup qui poursuit le soleil. Elle est encore tiède.",
["item_skoll_pelt"] = "Fourrure de Sköll",
["item_skoll_pelt_desc"] = "Une fourrure noire, chaude au toucher, fendue de braises qui ne s'éteignent pas.",
["item_skoll_cape"] = "Cape de Sköll",
["item_skoll_cape_desc"] = "Taillée dans la fourrure du loup du soleil. Les braises de ses fissures vous gardent des flammes : résistance au feu.",
["item_mana_trophy"] = "Trophée de Mánagarmr",
["item_mana_trophy_desc"] = "La tête du Chien de la Lune : givre d'un côté, braise de l'autre. Il n'en existe qu'un par victoire.",
["hati_msg_scent"] = "Toujours le dernier couché… Hati connaît votre odeur.",
["hati_msg_bound"] = "Gleipnir enserre Hati !",
["hati_msg_revealed"] = "La lumière du Sólarsteinn arrache Hati aux ténèbres !",
["hati_msg_bound_skoll"] = "Gleipnir enserre Sköll !",
["hati_msg_bound_mana"] = "Gleipnir enserre Mánagarmr !",
["hati_msg_revealed_skoll"] = "La lumière du Sólarsteinn arrache Sköll à son éclipse !",
["hati_msg_revealed_mana"] = "La lumière du Sólarsteinn arrache Mánagarmr aux ténèbres !",
["item_hati_trophy"] = "Trophée de Hati",
["item_hati_trophy_desc"] = "La tête du loup qui chasse la lune. Ses yeux brûlent encore.",
["item_hati_pelt"] = "Fourrure de Hati",
["item_hati_pelt_desc"] = "Une fourrure noire, froide au toucher, hérissée d'échardes de fer.",
["item_hati_gleipnir"] = "Gleipnir",
["item_hati_gleipnir_desc"] = "Un ruban fin comme la soie, tissé du bruit des pas d'un chat, de la barbe d'une femme et des racines d'une montagne. À utiliser près de Hati affaibli (moins de 25 % de ses PV, à 12 m) : il est entravé 8 s et subit 25 % de dégâts en plus. Une fois par combat.",
["item_hati_sunstone"] = "Sólarsteinn",
["item_hati_sunstone_desc"] = "La pierre de soleil des navigateurs, qui garde la lumière du jour. À briser pendant l'éclipse, à 30 m de Hati : il est étourdi 2 s et reste révélé 20 s.",
["item_hati_eye"] = "Œil de Hati",
["item_hati_eye_desc"] = "Un breuvage rouge sombre brassé avec l'œil du loup. Pendant 5 min : vous voyez dans la nuit, son souffle n'éteint plus votre torche et son cri ne vous glace plus.",
["item_hati_cape"] = "Cape de Hati",
["item_hati_cape_desc"] = "Taillée dans la fourrure du loup du crépuscule. Chaude comme la cape de loup, et la nuit vous couvre : +15 en Discrétion.",
["hati_eye_se"] = "Œil de Hati",
["hati_eye_se_tip"] = "Vision nocturne. Votre torche résiste au souffle de Hati. Immunisé contre l'Effroi.",
["hati_eye_start"] = "Vos yeux s'ouvrent sur la nuit.",
["hati_cape_se"] = "Cape de Hati",
["hati_cape_se_tip"] = "Discrétion augmentée.",
["hati_gleipnir_none"] = "Hati n'est pas à portée de Gleipnir.",
["hati_gleipnir_used"] = "Hati s'est déjà arraché à Gleipnir : il ne s'y laissera plus prendre.",
["hati_gleipnir_strong"] = "Hati est encore trop fort : affaiblissez-le d'abord.",
["hati_gleipnir_ok"] = "Vous jetez Gleipnir !",
["hati_sunstone_none"] = "Hati n'est pas à portée de la pierre.",
["hati_sunstone_eclipse"] = "La pierre ne s'éveille que dans l'éclipse.",
["hati_sunstone_active"] = "La lumière de la pierre l'enveloppe encore.",
["hati_sunstone_ok"] = "Le Sólarsteinn se brise dans un éclat de soleil !",
});
            // English uses the same keys as the French block. A key missing from one language has
            // no text in it.
            lang = "English";
            loc.AddTranslation(ref lang, new Dictionary<string, string>
{
["hati_name"] = "Hati Hróðvitnisson",
["hati_skuggi"] = "Shadow of Hati",
["hati_fear"] = "Dread",
["hati_fear_tip"] = "The wolf's cry chills you: stamina recovers more slowly.",
["hati_fear_start"] = "Hati's cry chills your blood.",
["hati_risk_1"] = "The moon has taken a pink hue... something is watching you.",
["hati_risk_2"] = "The moon is reddening... he is watching you.",
["hati_risk_3"] = "The moon is bleeding. Nothing escapes him tonight.",
["hati_msg_hunt"] = "The moon bleeds. Hati has come.",
["hati_msg_eclipse"] = "Hati has swallowed the moon.",
["hati_msg_dawn"] = "Hati flees with the dawn... He will return.",
["hati_msg_overtime"] = "Day breaks, but Hati will not let go of his prey!",
["hati_msg_skoll_overtime"] = "Night falls, but Sköll will not let go of his prey!",
["hati_msg_mana_overtime"] = "Dawn breaks, but Mánagarmr will not let go of his prey!",
["hati_msg_killed"] = "Hati Hróðvitnisson fades into the mist… He will return.",
["hati_torch_out"] = "Hati's breath snuffs out your torch.",
["hati_torch_wait"] = "Your torch is still frozen",
["hati_relit"] = "You rekindle the fire.",
["hati_relight_hint"] = "Snuffed by Hati: relight it by hand (Use key).",
["hati_snuffed_hover"] = "Snuffed by Hati — relight by hand",
["hati_torchfrozen"] = "Frozen torch",
["hati_torchfrozen_tip"] = "Hati's breath froze your torch: it cannot be equipped until the countdown ends.",
["hati_managarmr"] = "Mánagarmr, the Moon-Hound",
["hati_msg_managarmr"] = "The sky splits. Mánagarmr comes to avenge his kin.",
["hati_msg_managarmr_killed"] = "Mánagarmr fades into the mist. For a while, sun and moon are at peace.",
["hati_skoll"] = "Sköll, the Sun-Wolf",
["hati_msg_skoll_omen"] = "The sun rises blood-red… Someone killed his brother.",
["hati_msg_skoll"] = "Sköll has left the sun's trail. He comes to avenge Hati.",
["hati_msg_marked_skoll"] = "Sköll has your scent: you struck his brother's last blow.",
["hati_msg_skoll_eclipse"] = "Sköll devours the sun!",
["hati_msg_skoll_dusk"] = "The sun sets: Sköll runs after it again.",
["hati_msg_skoll_killed"] = "Sköll fades into the mist… Far away, something has awoken.",
["hati_msg_mana_j1"] = "Wolves are howling in broad daylight…",
["hati_msg_mana_j2"] = "Sun and moon share the sky, pale as bone. Something greater draws near.",
["hati_msg_mana_j3"] = "Tonight, at dusk, Mánagarmr will come.",
["hati_msg_marked_mana"] = "Mánagarmr seeks you: you struck Sköll down.",
["hati_msg_mana_dawn"] = "Dawn drives Mánagarmr away… He will return at dusk.",
["hati_msg_stance_fire"] = "Mánagarmr bursts into flame!",
["hati_msg_stance_ice"] = "Mánagarmr is sheathed in frost!",
["item_skoll_trophy"] = "Sköll trophy",
["item_skoll_trophy_desc"] = "The head of the wolf who chases the sun. It is still warm.",
["item_skoll_pelt"] = "Sköll pelt",
["item_skoll_pelt_desc"] = "A black pelt, warm to the touch, split by embers that never die out.",
["item_skoll_cape"] = "Sköll cape",
["item_skoll_cape_desc"] = "Cut from the sun-wolf's fur. The embers in its cracks keep the flames at bay: fire resistance.",
["item_mana_trophy"] = "Mánagarmr trophy",
["item_mana_trophy_desc"] = "The head of the Moon-Hound: frost on one side, embers on the other. One per victory.",
["hati_msg_scent"] = "Always the last one to bed… Hati knows your scent.",
["hati_msg_bound"] = "Gleipnir binds Hati!",
["hati_msg_revealed"] = "The Sólarsteinn's light tears Hati from the dark!",
["hati_msg_bound_skoll"] = "Gleipnir binds Sköll!",
["hati_msg_bound_mana"] = "Gleipnir binds Mánagarmr!",
["hati_msg_revealed_skoll"] = "The Sólarsteinn's light tears Sköll from his eclipse!",
["hati_msg_revealed_mana"] = "The Sólarsteinn's light tears Mánagarmr from the dark!",
["item_hati_trophy"] = "Hati trophy",
["item_hati_trophy_desc"] = "The head of the wolf who chases the moon. Its eyes still burn.",
["item_hati_pelt"] = "Hati pelt",
["item_hati_pelt_desc"] = "A black pelt, cold to the touch, bristling with iron shards.",
["item_hati_gleipnir"] = "Gleipnir",
["item_hati_gleipnir_desc"] = "A ribbon as fine as silk, woven from the sound of a cat's footfall, the beard of a woman and the roots of a mountain. Use it near a weakened Hati (under 25% health, within 12 m): he is bound for 8 s and takes 25% more damage. Once per fight.",
["item_hati_sunstone"] = "Sólarsteinn",
["item_hati_sunstone_desc"] = "The seafarers' sunstone, which keeps the light of day. Shatter it during the eclipse within 30 m of Hati: he is stunned for 2 s and stays revealed for 20 s.",
["item_hati_eye"] = "Eye of Hati",
["item_hati_eye_desc"] = "A dark red brew made with the wolf's eye. For 5 min: you see in the dark, his breath no longer snuffs your torch and his cry no longer chills you.",
["item_hati_cape"] = "Hati cape",
["item_hati_cape_desc"] = "Cut from the twilight wolf's fur. As warm as the wolf cape, and the night covers you: +15 Sneak.",
["hati_eye_se"] = "Eye of Hati",
["hati_eye_se_tip"] = "Night vision. Your torch resists Hati's breath. Immune to Dread.",
["hati_eye_start"] = "Your eyes open onto the night.",
["hati_cape_se"] = "Hati cape",
["hati_cape_se_tip"] = "Increased Sneak.",
["hati_gleipnir_none"] = "Hati is not within Gleipnir's reach.",
["hati_gleipnir_used"] = "Hati already tore free of Gleipnir: he won't be caught again.",
["hati_gleipnir_strong"] = "Hati is still too strong: weaken him first.",
["hati_gleipnir_ok"] = "You cast Gleipnir!",
["hati_sunstone_none"] = "Hati is not within the stone's reach.",
["hati_sunstone_eclipse"] = "The stone only wakes during the eclipse.",
["hati_sunstone_active"] = "The stone's light still clings to him.",
["hati_sunstone_ok"] = "The Sólarsteinn shatters in a burst of sunlight!",
});
            // The armor and set strings are held in local dictionaries so the tier loop below can
            // add generated keys before they are registered. The $1 to $5 markers are left as they
            // are.
            var fr = new Dictionary<string, string>
{
["item_hati_pelt_tier_desc"] = "Une fourrure d'une ancienne version du mod. À l'établi, elle redevient une Fourrure de Hati.",
["item_hati_helm_desc"] = "Forgé avec la fourrure de Hati. Un demi-palier plus solide que l'armure de sa zone. Ensemble complet : Pas de l'ombre.",
["item_hati_chest_desc"] = "Forgée avec la fourrure de Hati. Un demi-palier plus solide que l'armure de sa zone. Ensemble complet : Pas de l'ombre.",
["item_hati_legs_desc"] = "Forgées avec la fourrure de Hati. Un demi-palier plus solides que l'armure de sa zone. Ensemble complet : Pas de l'ombre.",
["hati_set_se"] = "Pelage de la Lune",
["hati_set_se_tip"] = "Vitesse : +$1 % le jour, +$2 % la nuit. La nuit : +$3 % d'endurance récupérée.",
["hati_set_se_tip_step"] = "Pas de l'ombre ($1) : un bond de $2 m à travers l'ombre et les créatures, invulnérable le temps du pas. $3 d'endurance, recharge $4 s ($5 s la nuit).",
["hati_step_se"] = "Pas de l'ombre",
["hati_step_se_tip"] = "L'ombre se reforme autour de vous.",
["hati_step_cd"] = "Pas de l'ombre : encore $1 s",
["hati_step_cant"] = "Pas de l'ombre impossible ici.",
["hati_step_blocked"] = "Pas de place pour un pas de l'ombre.",
};
            var en = new Dictionary<string, string>
{
["item_hati_pelt_tier_desc"] = "A pelt from an older version of the mod. At the workbench it turns back into a Hati pelt.",
["item_hati_helm_desc"] = "Forged with Hati's pelt. Half a tier stronger than its biome's armor. Full set: Shadow step.",
["item_hati_chest_desc"] = "Forged with Hati's pelt. Half a tier stronger than its biome's armor. Full set: Shadow step.",
["item_hati_legs_desc"] = "Forged with Hati's pelt. Half a tier stronger than its biome's armor. Full set: Shadow step.",
["hati_set_se"] = "Moon pelt",
["hati_set_se_tip"] = "Movement speed: +$1% by day, +$2% at night. At night: +$3% stamina regeneration.",
["hati_set_se_tip_step"] = "Shadow step ($1): a $2 m leap through shadow and creatures, invulnerable during the step. $3 stamina, $4 s cooldown ($5 s at night).",
["hati_step_se"] = "Shadow step",
["hati_step_se_tip"] = "The shadow gathers around you again.",
["hati_step_cd"] = "Shadow step: $1 s left",
["hati_step_cant"] = "Can't shadow step here.",
["hati_step_blocked"] = "No room to shadow step.",
};
            // Generates names for tiers 0 to 8. For i = 3, "item_hati_helm_t3" becomes "Hati helm
            // [T3]" in English and "Heaume de Hati [T3]" in French.
            for (var i = 0; i < 9; i++)
{
fr["item_hati_pelt_t" + i] = "Fourrure de Hati [T" + i + "] (ancienne)";
fr["item_hati_helm_t" + i] = "Heaume de Hati [T" + i + "]";
fr["item_hati_chest_t" + i] = "Cuirasse de Hati [T" + i + "]";
fr["item_hati_legs_t" + i] = "Jambières de Hati [T" + i + "]";
en["item_hati_pelt_t" + i] = "Hati pelt [T" + i + "] (old)";
en["item_hati_helm_t" + i] = "Hati helm [T" + i + "]";
en["item_hati_chest_t" + i] = "Hati cuirass [T" + i + "]";
en["item_hati_legs_t" + i] = "Hati greaves [T" + i + "]";
}
            // The generated tier names go in as a second batch for each language, after the fixed
            // strings above.
            lang = "French";
            loc.AddTranslation(ref lang, fr);
            lang = "English";
            loc.AddTranslation(ref lang, en);
        }
    }
}
