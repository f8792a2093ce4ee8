// Stand-in for the Jotunn modding library: its attributes, configs and entities
// (Jotunn, Jotunn.Utils, Jotunn.Configs, Jotunn.Entities).
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    public partial class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";

        internal static readonly BepInEx.Logging.ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Jotunn");
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        None,
        Major,
        Minor,
        Patch
    }

    public enum AdminOnlyStrictness
    {
        IfOnServer,
        Always
    }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class SynchronizationModeAttribute : Attribute
    {
        public AdminOnlyStrictness EnforceAdminOnly { get; }

        public SynchronizationModeAttribute(AdminOnlyStrictness enforceAdminOnly)
        {
            EnforceAdminOnly = enforceAdminOnly;
        }
    }
}

namespace Jotunn.Configs
{
    // Tag of a config entry, read by a config editor; IsAdminOnly marks entries only an admin may change.
    public partial class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }

    public partial class DropConfig
    {
        public string Item;
        public int MinAmount = 1;
        public int MaxAmount = 1;
        public float Chance = 100f;
        public bool LevelMultiplier = true;
    }

    public partial class CreatureConfig
    {
        public Character.Faction? Faction;
        public DropConfig[] DropConfigs = new DropConfig[0];

        public void AddDropConfig(DropConfig dropConfig) => DropConfigs = DropConfigs.Append(dropConfig).ToArray();

        // Drops replace the base creature's drops; Chance is a percentage.
        internal void Apply(GameObject prefab)
        {
            var character = prefab.GetComponent<Character>();
            if (Faction.HasValue && character) character.m_faction = Faction.Value;
            if (DropConfigs.Length == 0) return;
            var drop = prefab.GetComponent<CharacterDrop>() ?? prefab.AddComponent<CharacterDrop>();
            drop.m_drops = new List<CharacterDrop.Drop>();
            foreach (var d in DropConfigs)
            {
                var item = PrefabManager.Instance.GetPrefab(d.Item);
                if (!item)
                {
                    Main.Log.LogWarning($"Drop '{d.Item}' of {prefab.name} not found.");
                    continue;
                }
                drop.m_drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = item,
                    m_amountMin = d.MinAmount,
                    m_amountMax = d.MaxAmount,
                    m_chance = d.Chance / 100f,
                    m_levelMultiplier = d.LevelMultiplier
                });
            }
        }
    }

    public partial class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }

    public partial class RecipeConfig
    {
        public string Name;
        public string Item;
        public int Amount = 1;
        public string CraftingStation;
        public int MinStationLevel = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];

        internal Recipe GetRecipe()
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = Name ?? "Recipe_" + Item;
            recipe.m_amount = Amount;
            recipe.m_minStationLevel = MinStationLevel;
            recipe.m_enabled = true;
            recipe.m_resources = (Requirements ?? new RequirementConfig[0]).Where(r => r != null)
                .Select(r => new Piece.Requirement { m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover })
                .ToArray();
            FixReferences(recipe);
            return recipe;
        }

        // Fills the item, station and ingredients that were not found yet, by prefab name.
        internal void FixReferences(Recipe recipe)
        {
            if (!recipe.m_item) recipe.m_item = Find<ItemDrop>(Item);
            if (!recipe.m_craftingStation) recipe.m_craftingStation = Find<CraftingStation>(CraftingStation);
            var reqs = (Requirements ?? new RequirementConfig[0]).Where(r => r != null).ToArray();
            for (int i = 0; i < reqs.Length && i < recipe.m_resources.Length; i++)
                if (!recipe.m_resources[i].m_resItem) recipe.m_resources[i].m_resItem = Find<ItemDrop>(reqs[i].Item);
        }

        private static T Find<T>(string name) where T : Component
        {
            if (string.IsNullOrEmpty(name)) return null;
            var prefab = PrefabManager.Instance.GetPrefab(name);
            return prefab ? prefab.GetComponent<T>() : null;
        }
    }

    public partial class ItemConfig
    {
        public string Name;
        public string Description;
        public int Amount = 1;
        public string CraftingStation;
        public int MinStationLevel = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];

        internal void Apply(ItemDrop item)
        {
            var shared = item.m_itemData.m_shared;
            if (Name != null) shared.m_name = Name;
            if (Description != null) shared.m_description = Description;
        }

        // No requirements, no recipe.
        internal RecipeConfig GetRecipeConfig(string itemName) =>
            Requirements == null || Requirements.Length == 0 ? null : new RecipeConfig
            {
                Name = "Recipe_" + itemName,
                Item = itemName,
                Amount = Amount,
                CraftingStation = CraftingStation,
                MinStationLevel = MinStationLevel,
                Requirements = Requirements
            };
    }
}

namespace Jotunn.Entities
{
    public abstract partial class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;

        public abstract void Run(string[] args);

        public virtual List<string> CommandOptionList() => new List<string>();
    }

    public partial class CustomCreature
    {
        public GameObject Prefab { get; }

        public CustomCreature(string name, string basePrefabName, CreatureConfig creatureConfig)
        {
            Prefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (Prefab) creatureConfig?.Apply(Prefab);
        }
    }

    public partial class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }

        public CustomItem(string name, string basePrefabName)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab ? ItemPrefab.GetComponent<ItemDrop>() : null;
            if (ItemDrop) ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
        }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig) : this(name, basePrefabName)
        {
            if (!ItemDrop || itemConfig == null) return;
            itemConfig.Apply(ItemDrop);
            var recipe = itemConfig.GetRecipeConfig(name);
            if (recipe != null) Recipe = new CustomRecipe(recipe);
        }
    }

    public partial class CustomRecipe
    {
        public Recipe Recipe { get; }
        internal RecipeConfig Config { get; }

        public CustomRecipe(RecipeConfig recipeConfig)
        {
            Config = recipeConfig;
            Recipe = recipeConfig.GetRecipe();
        }
    }

    public partial class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        public bool FixReference { get; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }
    }

    // Translations by language: language -> token (without '$') -> text.
    public partial class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> Translations =
            new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(ref string language, Dictionary<string, string> tokenValues)
        {
            if (!Translations.TryGetValue(language, out var words))
                Translations[language] = words = new Dictionary<string, string>();
            foreach (var kv in tokenValues) words[kv.Key] = kv.Value;
            LocalizationManager.Instance.HandOver(this);
        }
    }
}
