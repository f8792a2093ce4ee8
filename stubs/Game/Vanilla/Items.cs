// Stand-in for the game's vanilla content: its items (materials, trophy, mead, cape, torch and the
// armour sets, each an ItemDrop prefab with a visible model and a blank icon), the armour's recipes
// at their stations, and the mead's status effect.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using T = ItemDrop.ItemData.ItemType;

public static partial class Vanilla
{
    // prefab, kind, English name, stack size, weight, teleportable
    static readonly (string Name, T Type, string Text, int Stack, float Weight, bool Teleport)[] ItemTable =
    {
        ("Feathers", T.Material, "Feathers", 50, 0.1f, true),
        ("LinenThread", T.Material, "Linen thread", 50, 0.2f, true),
        ("Obsidian", T.Material, "Obsidian", 50, 2f, true),
        ("LeatherScraps", T.Material, "Leather scraps", 50, 0.5f, true),
        ("Ooze", T.Material, "Ooze", 50, 0.5f, true),
        ("Honey", T.Material, "Honey", 50, 0.2f, true),
        ("Crystal", T.Material, "Crystal", 50, 1f, true),
        ("SurtlingCore", T.Material, "Surtling core", 50, 1f, true),
        ("Resin", T.Material, "Resin", 50, 0.3f, true),
        ("WolfPelt", T.Material, "Wolf pelt", 50, 1f, true),
        ("WolfFang", T.Material, "Wolf fang", 50, 0.1f, true),
        ("Flint", T.Material, "Flint", 50, 1f, true),
        ("Carapace", T.Material, "Carapace", 50, 1f, true),
        ("Bronze", T.Material, "Bronze", 30, 6f, false),
        ("Iron", T.Material, "Iron", 30, 6f, false),
        ("Silver", T.Material, "Silver", 30, 6f, false),
        ("BlackMetal", T.Material, "Black metal", 30, 6f, false),
        ("FlametalNew", T.Material, "Flametal", 30, 6f, false),
        ("Bloodgold", T.Material, "Bloodgold", 30, 6f, false),
        ("TrophyWolf", T.Trophy, "Wolf trophy", 20, 1f, true),
        ("MeadFrostResist", T.Consumable, "Frost resistance mead", 10, 1f, true),
        ("CapeWolf", T.Shoulder, "Wolf fur cape", 1, 4f, true),
        ("Torch", T.Torch, "Torch", 1, 1f, true),
    };

    // One armour set per row: its pieces, the main ingredient of their recipes (amounts for helmet,
    // chest, legs, half as many for each quality level above the first; the sets that take a metal
    // take two leather scraps besides), the station and its level, the base armour, and the movement
    // penalty of the chest and legs.
    static readonly (string Set, string Helmet, string Chest, string Legs, string Metal, int H, int C, int L,
        string Station, int Level, float Armor, float Move)[] ArmorTable =
    {
        ("Leather", "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs", "LeatherScraps", 6, 10, 8, "piece_workbench", 1, 2f, 0f),
        ("Bronze", "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "Bronze", 5, 5, 5, "forge", 1, 8f, -0.05f),
        ("Iron", "HelmetIron", "ArmorIronChest", "ArmorIronLegs", "Iron", 20, 20, 20, "forge", 2, 14f, -0.05f),
        ("Wolf", "HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs", "Silver", 20, 20, 20, "forge", 3, 20f, -0.02f),
        ("Padded", "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "BlackMetal", 10, 10, 10, "forge", 4, 26f, -0.05f),
        ("Carapace", "HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs", "Carapace", 16, 20, 20, "blackforge", 1, 32f, -0.05f),
        ("Flametal", "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs", "FlametalNew", 10, 10, 10, "blackforge", 2, 38f, -0.05f),
    };

    static void BuildItems()
    {
        foreach (var i in ItemTable) Item(i.Name, i.Type, i.Text, i.Stack, i.Weight, i.Teleport);

        var frost = new List<HitData.DamageModPair> { new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant } };
        SE_Stats mead = ScriptableObject.CreateInstance<SE_Stats>();
        mead.name = "Potion_frostresist";
        mead.m_name = "$se_frostresist";
        mead.m_ttl = 600f;
        mead.m_mods = new List<HitData.DamageModPair>(frost);
        s_effects.Add(mead);
        s_words["se_frostresist"] = "Frost resistance";
        Shared("MeadFrostResist").m_consumeStatusEffect = mead;
        mead.m_icon = Shared("MeadFrostResist").m_icons[0];

        ItemDrop.ItemData.SharedData cape = Shared("CapeWolf");
        cape.m_armor = 1f;
        cape.m_armorPerLevel = 1f;
        cape.m_maxQuality = 4;
        cape.m_damageModifiers = new List<HitData.DamageModPair>(frost);

        // The torch burns where it lies, and hits with fire.
        ItemDrop.ItemData.SharedData torch = Shared("Torch");
        torch.m_damages = new HitData.DamageTypes { m_blunt = 5f, m_fire = 10f };
        Light light = Child(Find("Torch"), "light", new Vector3(0f, 0.5f, 0f)).AddComponent<Light>();
        light.color = new Color(1f, 0.62f, 0.3f);
        light.range = 6f;

        foreach (var a in ArmorTable)
        {
            string[] pieces = { a.Helmet, a.Chest, a.Legs };
            string[] texts = { " helmet", " chest", " legs" };
            T[] types = { T.Helmet, T.Chest, T.Legs };
            int[] amounts = { a.H, a.C, a.L };
            for (int s = 0; s < 3; s++)
            {
                ItemDrop piece = Item(pieces[s], types[s], a.Set + texts[s], 1, s == 0 ? 2f : 8f, true);
                ItemDrop.ItemData.SharedData sh = piece.m_itemData.m_shared;
                sh.m_armor = a.Armor;
                sh.m_armorPerLevel = 2f;
                sh.m_maxQuality = 4;
                sh.m_movementModifier = s == 0 ? 0f : a.Move;
                sh.m_armorMaterial = Mat(pieces[s] + "_armor", Color.white);
                var reqs = new List<(string, int, int)> { (a.Metal, amounts[s], Mathf.Max(1, amounts[s] / 2)) };
                if (a.Metal != "LeatherScraps") reqs.Add(("LeatherScraps", 2, 1));
                AddRecipe(piece, a.Station, a.Level, reqs);
            }
        }
    }

    static ItemDrop.ItemData.SharedData Shared(string name) => Find(name).GetComponent<ItemDrop>().m_itemData.m_shared;

    // An item prefab as the game's are: networked, falling to the ground, with its model, its
    // $item_ name (English text when given) and a blank icon.
    static ItemDrop Item(string name, T type, string text, int stack, float weight, bool teleport)
    {
        GameObject go = Asset(name, s_items, true);
        go.AddComponent<Rigidbody>();
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(0.3f, 0.2f, 0.3f);
        box.center = new Vector3(0f, 0.1f, 0f);
        Model(go, new Vector3(0.3f, 0.2f, 0.3f), new Color(0.6f, 0.55f, 0.5f));
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        s.m_name = "$item_" + name.ToLowerInvariant();
        s.m_itemType = type;
        s.m_maxStackSize = stack;
        s.m_weight = weight;
        s.m_teleportable = teleport;
        s.m_icons = new[] { Icon(name) };
        if (text != null) s_words[s.m_name.Substring(1)] = text;
        return drop;
    }

    static void AddRecipe(ItemDrop item, string station, int level, List<(string Item, int Amount, int PerLevel)> reqs)
    {
        Recipe r = ScriptableObject.CreateInstance<Recipe>();
        r.name = "Recipe_" + item.name;
        r.m_item = item;
        r.m_craftingStation = Find(station).GetComponent<CraftingStation>();
        r.m_repairStation = r.m_craftingStation;
        r.m_minStationLevel = level;
        r.m_resources = reqs.Select(q => new Piece.Requirement
        {
            m_resItem = Find(q.Item).GetComponent<ItemDrop>(), m_amount = q.Amount, m_amountPerLevel = q.PerLevel, m_recover = true,
        }).ToArray();
        s_recipes.Add(r);
    }
}
