// Stand-in for Jotunn's managers (Jotunn.Managers): prefabs, creatures, items, translations,
// console commands and icon rendering, registered into the game's ZNetScene, ObjectDB and Localization.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public partial class PrefabManager
    {
        private static PrefabManager _instance;
        public static PrefabManager Instance => _instance ??= new PrefabManager();

        private GameObject _container;
        // Added prefabs by name, kept until ZNetScene holds them.
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();

        // Clones live under this inactive object, so they never run.
        public GameObject PrefabContainer
        {
            get
            {
                if (_container) return _container;
                _container = new GameObject("Prefabs");
                _container.SetActive(false);
                Object.DontDestroyOnLoad(_container);
                return _container;
            }
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var prefab = GetPrefab(baseName);
            if (prefab) return CreateClonedPrefab(name, prefab);
            Main.Log.LogWarning($"Prefab '{baseName}' not found: {name} is not cloned.");
            return null;
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (!prefab) return null;
            var clone = Object.Instantiate(prefab, PrefabContainer.transform);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab)
        {
            if (!prefab) return;
            _prefabs[prefab.name] = prefab;
            if (ZNetScene.instance) RegisterToZNetScene();
        }

        // The mod's own prefabs first, then the game's.
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_prefabs.TryGetValue(name, out var own) && own) return own;
            var scene = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (scene) return scene;
            return ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        }

        // Puts every added prefab into ZNetScene; the start calls it once ZNetScene exists.
        public void RegisterToZNetScene()
        {
            var scene = ZNetScene.instance;
            if (!scene) return;
            foreach (var prefab in _prefabs.Values)
            {
                if (!prefab || scene.m_prefabs.Contains(prefab)) continue;
                int hash = prefab.name.GetStableHashCode();
                if (scene.m_namedPrefabs.TryGetValue(hash, out var other) && other && other != prefab)
                {
                    Main.Log.LogWarning($"Prefab '{prefab.name}' already exists in ZNetScene.");
                    continue;
                }
                scene.m_prefabs.Add(prefab);
                scene.m_namedPrefabs[hash] = prefab;
            }
        }
    }

    public partial class CreatureManager
    {
        private static CreatureManager _instance;
        public static CreatureManager Instance => _instance ??= new CreatureManager();

        public static event Action OnVanillaCreaturesAvailable;

        public readonly List<CustomCreature> Creatures = new List<CustomCreature>();

        // Raised by the start once ZNetScene holds the game's prefabs.
        public void RaiseVanillaCreaturesAvailable() => OnVanillaCreaturesAvailable?.Invoke();

        public void AddCreature(CustomCreature creature)
        {
            if (creature?.Prefab == null) return;
            if (Creatures.Any(c => c.Prefab && c.Prefab.name == creature.Prefab.name))
            {
                Main.Log.LogWarning($"Creature '{creature.Prefab.name}' already added.");
                return;
            }
            Creatures.Add(creature);
            PrefabManager.Instance.AddPrefab(creature.Prefab);
            Main.Log.LogInfo("Creature added: " + creature.Prefab.name);
        }

        public GameObject GetCreaturePrefab(string name)
        {
            var own = Creatures.FirstOrDefault(c => c.Prefab && c.Prefab.name == name);
            if (own != null) return own.Prefab;
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            return prefab && prefab.GetComponent<Character>() ? prefab : null;
        }
    }

    public partial class ItemManager
    {
        private static ItemManager _instance;
        public static ItemManager Instance => _instance ??= new ItemManager();

        public static event Action OnItemsRegistered;

        public readonly List<CustomItem> Items = new List<CustomItem>();
        public readonly List<CustomRecipe> Recipes = new List<CustomRecipe>();
        public readonly List<CustomStatusEffect> StatusEffects = new List<CustomStatusEffect>();

        public bool AddItem(CustomItem item)
        {
            if (item?.ItemPrefab == null || Items.Any(i => i.ItemPrefab && i.ItemPrefab.name == item.ItemPrefab.name)) return false;
            Items.Add(item);
            PrefabManager.Instance.AddPrefab(item.ItemPrefab);
            if (item.Recipe != null) AddRecipe(item.Recipe);
            if (ObjectDB.instance) Register(ObjectDB.instance);
            return true;
        }

        public bool AddRecipe(CustomRecipe recipe)
        {
            if (recipe?.Recipe == null || Recipes.Contains(recipe)) return false;
            Recipes.Add(recipe);
            if (ObjectDB.instance) Register(ObjectDB.instance);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect statusEffect)
        {
            if (statusEffect?.StatusEffect == null || StatusEffects.Contains(statusEffect)) return false;
            StatusEffects.Add(statusEffect);
            if (ObjectDB.instance) Register(ObjectDB.instance);
            return true;
        }

        // Called by the start once ObjectDB holds the game's items: registers what was added and
        // raises OnItemsRegistered.
        public void RegisterItemsInObjectDB()
        {
            var db = ObjectDB.instance;
            if (!db) return;
            Register(db);
            Main.Log.LogInfo($"Registered in ObjectDB: {Items.Count} items, {Recipes.Count} recipes, "
                + $"{StatusEffects.Count} status effects ({string.Join(", ", StatusEffects.Select(s => s.StatusEffect.name))}).");
            OnItemsRegistered?.Invoke();
        }

        private void Register(ObjectDB db)
        {
            foreach (var item in Items)
                if (item.ItemPrefab && !db.m_items.Contains(item.ItemPrefab))
                    db.m_items.Add(item.ItemPrefab);
            foreach (var recipe in Recipes)
            {
                recipe.Config?.FixReferences(recipe.Recipe);
                if (!db.m_recipes.Contains(recipe.Recipe)) db.m_recipes.Add(recipe.Recipe);
            }
            foreach (var se in StatusEffects)
                if (se.StatusEffect && !db.m_StatusEffects.Contains(se.StatusEffect))
                    db.m_StatusEffects.Add(se.StatusEffect);
        }
    }

    public partial class LocalizationManager
    {
        private static LocalizationManager _instance;
        public static LocalizationManager Instance => _instance ??= new LocalizationManager();

        private readonly List<CustomLocalization> _localizations = new List<CustomLocalization>();

        public void AddLocalization(CustomLocalization localization)
        {
            if (localization == null || _localizations.Contains(localization)) return;
            _localizations.Add(localization);
            HandOver(localization);
        }

        internal void HandOver(CustomLocalization localization)
        {
            var loc = Localization.instance;
            if (loc == null || !_localizations.Contains(localization)) return;
            foreach (var lang in localization.Translations)
                foreach (var word in lang.Value)
                    loc.AddWord(lang.Key, word.Key, word.Value);
        }
    }

    public partial class CommandManager
    {
        private static CommandManager _instance;
        public static CommandManager Instance => _instance ??= new CommandManager();

        public readonly List<ConsoleCommand> CustomCommands = new List<ConsoleCommand>();

        public void AddConsoleCommand(ConsoleCommand command)
        {
            if (command == null || CustomCommands.Any(c => c.Name == command.Name))
            {
                Main.Log.LogWarning($"Console command '{command?.Name}' already added.");
                return;
            }
            // This stub only adds the command to the list. Jotunn also registers the command with
            // the game's terminal, so typing its name runs it. Here, TryRunCommand is the only way
            // to run it.
            CustomCommands.Add(command);
        }

        // A typed console line "name args…": runs the command of that name, false when none matches.
        public bool TryRunCommand(string line)
        {
            var parts = (line ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return false;
            var command = CustomCommands.FirstOrDefault(c => string.Equals(c.Name, parts[0], StringComparison.OrdinalIgnoreCase));
            if (command == null) return false;
            command.Run(parts.Skip(1).ToArray());
            return true;
        }
    }

    public partial class RenderManager
    {
        private static RenderManager _instance;
        public static RenderManager Instance => _instance ??= new RenderManager();

        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        // Nothing is drawn: a blank icon named after the prefab.
        public Sprite Render(GameObject target, Quaternion rotation)
        {
            if (!target) return null;
            // Jotunn's RenderManager draws the target through a camera into the returned sprite.
            // In this stub the 64 by 64 texture gets nothing of the target, and the rotation is
            // ignored.
            var tex = new Texture2D(64, 64);
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            sprite.name = target.name;
            return sprite;
        }
    }
}
