// The host's console commands: what a tester's hands and eyes do in the game (time, moving,
// spawning, items, crafting, blows, keys, beds, global keys, joined players, and a look at the screen).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Every command reads its arguments from a[1] onward and never reads a[0]. Numbers go through
    /// F and the invariant culture, so a decimal point is always a dot.
    /// </summary>
    public static class HostCommands
    {
        /// <summary>
        /// Shared by F and by the Pos, Dir and Col formatters, so input and output use a dot as the
        /// decimal separator whatever the machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// The next uid handed to a joined player. It only grows, so each player added by join
        /// during one run gets a distinct uid, starting at 100.
        /// </summary>
        private static long _nextPeer = 100;

        /// <summary>
        /// float.Parse throws FormatException on text that is not a number, so a mistyped argument
        /// stops the command with an exception rather than falling back to a default.
        /// </summary>
        private static float F(string s) => float.Parse(s, Inv);
        private static void Say(string text) => HostOutput.Write(text);
        private static Player Local => Player.m_localPlayer;

        // A leading word that names a player picks that player; else the local one.
        private static Player Who(string[] a, ref int i)
        {
            if (a.Length > i)
            {
                string name = a[i];
                // The name is compared case-insensitively. On a match, i moves past it, so the
                // caller reads its next argument from a[i]. With i = 1, "goto Bob 10 20" finds Bob
                // and takes its coordinates from a[2] and a[3]. In "goto 10 20" no player is
                // called 10, so i stays 1 and the local player moves.
                var p = Player.GetAllPlayers().FirstOrDefault(x => x && string.Equals(x.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase));
                if (p) { i++; return p; }
            }
            return Local;
        }

        /// <summary>
        /// Returns false only for a word it does not know, leaving that word to the caller. Every
        /// known word returns true, even when it only prints a failure message.
        /// </summary>
        public static bool TryRun(string cmd, string[] a)
        {
            int i = 1;
            switch (cmd)
            {
                case "wait":
                    Host.Frames(F(a[1]));
                    Say($"Temps : jour {Hati.Clock.DayNumber}, heure {EnvMan.instance.GetDayFraction():0.000}");
                    return true;
                case "skiptime":
                    // Moves the network clock forward by the given number of seconds. The day and
                    // time printed afterwards show where the clock landed.
                    ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + F(a[1]));
                    Say($"Temps : jour {Hati.Clock.DayNumber}, heure {EnvMan.instance.GetDayFraction():0.000}");
                    return true;
                case "tod":
                    float tod = F(a[1]);
                    // A negative value releases the forced time. Any other value is clamped to
                    // 0..1, so "tod 1.5" forces 1 and "tod 0.25" forces 0.25.
                    EnvMan.instance.m_debugTimeOfDay = tod >= 0f;
                    EnvMan.instance.m_debugTime = Mathf.Clamp01(tod);
                    Say(tod >= 0f ? $"Heure forcée : {tod:0.###}" : "Heure libre");
                    return true;
                case "goto":
                {
                    var p = Who(a, ref i);
                    // Only x and z are read. The height then comes from the ground under that
                    // point, so the player lands on the terrain.
                    var pos = new Vector3(F(a[i]), 0f, F(a[i + 1]));
                    pos.y = ZoneSystem.instance.GetGroundHeight(pos);
                    p.transform.position = pos;
                    Say($"{p.GetPlayerName()} en {Pos(pos)}");
                    return true;
                }
                case "spawn":
                {
                    // A last word "wild" leaves the piece without a builder, as the world's own are.
                    bool wild = a.Length > 2 && a[a.Length - 1] == "wild";
                    // The count is read from a[2] only when enough words remain besides "wild".
                    // "spawn Wolf 2 wild" spawns two and "spawn Wolf wild" spawns one. A single
                    // word after spawn is never taken as wild, so "spawn wild" spawns a prefab
                    // named wild.
                    Spawn(a[1], a.Length > (wild ? 3 : 2) ? int.Parse(a[2]) : 1, wild);
                    return true;
                }
                case "give":
                {
                    var item = Local.GetInventory().AddItem(a[1], a.Length > 2 ? int.Parse(a[2]) : 1);
                    // A null item from AddItem is reported as an unknown object. On success the
                    // count echoed is the text as typed.
                    Say(item != null ? $"Reçu : {a[1]} ×{(a.Length > 2 ? a[2] : "1")}" : "Objet inconnu : " + a[1]);
                    return true;
                }
                case "use":
                {
                    var item = Find(Local, a[1]);
                    if (item == null) { Say("Pas dans l'inventaire : " + a[1]); return true; }
                    Local.UseItem(null, item, true);
                    // m_equipped is read after the use, so the message shows whether the item
                    // ended up equipped.
                    Say($"Utilisé : {a[1]}{(item.m_equipped ? " (équipé)" : "")}");
                    return true;
                }
                case "craft":
                    Say(InventoryGui.instance.Craft(Local, a[1]) ? "Fabriqué : " + a[1] : "Fabrication impossible : " + a[1]);
                    return true;
                // Who may consume a player name, so Hit receives the index where the creature's
                // name starts.
                case "hit": Hit(Who(a, ref i), a, i); return true;
                case "key":
                    // Key names are parsed case-insensitively as KeyCode names; an unknown name
                    // makes Enum.Parse throw.
                    Input.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), a[1], true));
                    return true;
                case "sleep": Sleep(Who(a, ref i)); return true;
                case "setkey":
                    ZoneSystem.instance.SetGlobalKey(a[1]);
                    Say("Clé globale : " + a[1]);
                    return true;
                // Without both coordinates, the new player appears 3 m along the world x axis from
                // the local player. Either way the y passed on is 0 when coordinates are given.
                case "join": Join(a[1], a.Length > 3 ? new Vector3(F(a[2]), 0f, F(a[3])) : Local.transform.position + new Vector3(3f, 0f, 0f)); return true;
                case "look": Look(); return true;
            }
            return false;
        }

        private static ItemDrop.ItemData Find(Humanoid h, string name)
        {
            // Matches either the drop prefab's name or the shared item name, since && binds before
            // ||. OrderBy sorts false before true, so unequipped matches come first and an
            // equipped one is chosen only when nothing else matches. Returns null when nothing
            // matches.
            return h.GetInventory().GetAllItems().Where(x => x.m_dropPrefab && x.m_dropPrefab.name == name || x.m_shared.m_name == name)
                .OrderBy(x => x.m_equipped).FirstOrDefault();
        }

        private static void Spawn(string name, int amount, bool wild)
        {
            // Looks among the networked scene's prefabs first, then in the item database.
            var prefab = ZNetScene.instance.GetPrefab(name) ?? (ObjectDB.instance.GetItemPrefab(name));
            if (!prefab) { Say("Prefab inconnu : " + name); return; }
            var t = Local.transform;
            for (int n = 0; n < amount; n++)
            {
                // Each copy stands 4 m ahead of the player and 2 m further right than the one
                // before: with amount 3 they sit at 0, 2 and 4 m to the right. The rotation turns
                // each copy to face back toward the player, and the height is snapped to the
                // ground.
                var pos = t.position + t.forward * 4f + t.right * (2f * n);
                pos.y = ZoneSystem.instance.GetGroundHeight(pos);
                var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-t.forward));
                // A piece spawned by the tester is one he built, unless it is wild.
                var piece = go.GetComponent<Piece>();
                if (piece && !wild) piece.SetCreator(Local.GetPlayerID());
                Say($"Apparu : {name} en {Pos(pos)}");
            }
        }

        private static void Hit(Player p, string[] a, int i)
        {
            // The arguments after the optional player name are the creature's prefab name, the
            // damage, then an optional damage type, which defaults to slash.
            string name = a[i];
            float damage = F(a[i + 1]);
            string type = a.Length > i + 2 ? a[i + 2].ToLowerInvariant() : "slash";
            // Picks the creature nearest to the striking player among the non-player characters
            // whose prefab name matches exactly.
            var target = Character.GetAllCharacters().Where(c => c && !c.IsPlayer() && Utils.GetPrefabName(c.gameObject) == name)
                .OrderBy(c => Vector3.Distance(c.transform.position, p.transform.position)).FirstOrDefault();
            if (!target) { Say("Aucune créature : " + name); return; }
            var hit = new HitData();
            // The type names a field of DamageTypes, so "fire" selects m_fire. The text is
            // lower-cased first, so "Fire" works too. An unknown type throws.
            var field = typeof(HitData.DamageTypes).GetField("m_" + type);
            if (field == null) throw new ArgumentException("type de dégâts inconnu : " + type);
            // DamageTypes is a value type, so SetValue on a temporary would change a boxed copy
            // and be lost. The struct is therefore boxed once, written through the box and copied
            // back.
            object box = hit.m_damage;
            field.SetValue(box, damage);
            hit.m_damage = (HitData.DamageTypes)box;
            // The hit lands one metre above the target's origin and points from the attacker
            // toward the target.
            hit.m_point = target.transform.position + Vector3.up;
            hit.m_dir = (target.transform.position - p.transform.position).normalized;
            hit.SetAttacker(p);
            target.Damage(hit);
            // Prints the target's health as read right after Damage returns.
            Say($"{p.GetPlayerName()} frappe {name} : {target.GetHealth():0}/{target.GetMaxHealth():0}");
        }

        private static void Sleep(Player p)
        {
            p.SetSleeping(true);
            Say(p.GetPlayerName() + " se couche.");
            // Steps frames one FrameTime at a time for at most 20 seconds, stopping early as soon
            // as the player is no longer in bed.
            for (float t = 0f; t < 20f && p.InBed(); t += Host.FrameTime) Engine.Frame(Host.FrameTime);
            // A player still in bed after the wait gets the "stays in bed" message; otherwise the
            // day and time after waking are printed.
            Say(p.InBed() ? p.GetPlayerName() + " reste couché (les autres veillent)." : $"Réveil : jour {Hati.Clock.DayNumber}, heure {EnvMan.instance.GetDayFraction():0.000}");
        }

        private static void Join(string name, Vector3 pos)
        {
            long uid = _nextPeer++;
            var p = Host.SpawnPlayer(name, uid, pos);
            // Ownership of the new player's ZDO goes to the same uid that is recorded on the peer
            // below, not to the host.
            p.GetComponent<ZNetView>().GetZDO().SetOwner(uid);
            // The peer entry ties together the name, the uid and the character's ZDOID, with the
            // current position as its reference position.
            ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = uid, m_playerName = name, m_characterID = p.GetZDOID(), m_refPos = p.transform.position });
            Say($"{name} rejoint la partie en {Pos(p.transform.position)}");
        }

        /// <summary>
        /// Formatters used in every message: one decimal for positions, two for directions and
        /// colour channels.
        /// </summary>
        private static string Pos(Vector3 p) => string.Format(Inv, "({0:0.0}, {1:0.0}, {2:0.0})", p.x, p.y, p.z);
        private static string Dir(Vector3 d) => string.Format(Inv, "({0:0.00}, {1:0.00}, {2:0.00})", d.x, d.y, d.z);
        private static string Col(Color c) => string.Format(Inv, "RGBA({0:0.00}, {1:0.00}, {2:0.00}, {3:0.00})", c.r, c.g, c.b, c.a);

        // What the screen shows now.
        private static void Look()
        {
            // Builds one report and sends it in a single Say. It starts with a header for time,
            // environment, fog, ambient light, sun shafts and music. Then come each root object
            // with what it shows, the other players in range, and the local player's HUD, carried
            // lights, effects and inventory.
            var p = Local;
            var env = EnvMan.instance.GetCurrentEnvironment();
            var sb = new StringBuilder();
            sb.AppendLine($"Écran : jour {Hati.Clock.DayNumber}, heure {EnvMan.instance.GetDayFraction():0.000}{(Hati.Clock.Forced ? " (forcée)" : "")}, environnement {(env != null ? env.m_name : "-")}");
            var shafts = Camera.main ? Camera.main.GetComponent<SunShafts>() : null;
            // Sun shafts are listed only when the main camera has them enabled. An empty music
            // name counts as none.
            sb.AppendLine($"  brume {Col(RenderSettings.fogColor)} densité {RenderSettings.fogDensity:0.0000}, ambiance {Col(RenderSettings.ambientLight)}"
                + (shafts && shafts.enabled ? $", rayons du soleil {Col(shafts.sunColor)}" : "")
                + $", musique {(MusicMan.instance && MusicMan.instance.m_currentMusic != "" ? MusicMan.instance.m_currentMusic : "aucune")}");
            foreach (var go in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None))
            {
                // Only root objects are walked, so a child's renderers, lights and particles are
                // reported under its root. The local player is skipped here and covered by the HUD
                // lines below.
                if (go.transform.parent != null || go.GetComponent<Player>() == p) continue;
                var parts = new List<string>();
                // Particle renderers are left out here because particle systems get their own
                // entries below, and only while playing with live particles.
                foreach (var r in go.GetComponentsInChildren<Renderer>())
                    if (r.enabled && !(r is ParticleSystemRenderer))
                        parts.Add($"rendu {r.name}{(r is SpriteRenderer sr ? " " + Col(sr.color) : r is LineRenderer lr ? Line(lr) : r.sharedMaterial && r.sharedMaterial.HasProperty("_Color") ? " " + Col(r.sharedMaterial.color) : "")}");
                foreach (var l in go.GetComponentsInChildren<Light>())
                    if (l.enabled) parts.Add($"lumière {l.name} {Col(l.color)} ×{l.intensity:0.##}");
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>())
                    if (ps.isPlaying && ps.particleCount > 0) parts.Add($"particules {ps.name} ({ps.particleCount}) {Col(ps.main.startColor.color)}"
                        // A jet (a cone narrower than 20°) is seen going one way.
                        + (ps.shape.shapeType == ParticleSystemShapeType.Cone && ps.shape.angle < 20f ? " vers " + Dir(ps.transform.forward) : ""));
                foreach (var img in go.GetComponentsInChildren<UnityEngine.UI.Image>())
                    if (img.enabled && img.color.a > 0.001f) parts.Add($"image {img.name} {Col(img.color)}");
                bool screen = go.GetComponent<Canvas>();
                // The world's root carries the mod's effects that go with the player (hunt mist, moon): never too far.
                bool around = go == Host.World;
                // An object with nothing visible is never listed. Otherwise canvases and the world
                // root always are, and anything else only within 150 m of the player.
                if (parts.Count == 0 || !screen && !around && Vector3.Distance(go.transform.position, p.transform.position) > 150f) continue;
                var c = go.GetComponent<Character>();
                // Characters add their health and the skeleton comparison from Bones. Item drops
                // add their stack count. Fireplaces add whether they burn, plus their localized
                // hover text when they are out.
                string life = c ? $" PV {c.GetHealth():0}/{c.GetMaxHealth():0}{Bones(go)}" : "";
                var drop = go.GetComponent<ItemDrop>();
                if (drop) life += " ×" + drop.m_itemData.m_stack;
                var fire = go.GetComponent<Fireplace>();
                if (fire) life += fire.IsBurning() ? " (allumé)" : " (éteint) « " + Localization.instance.Localize(fire.GetHoverText()) + " »";
                // Summarise merges identical parts, so three equal renderers print once with ×3.
                sb.AppendLine($"  {go.name}{(screen ? " (écran)" : around ? " (autour du joueur)" : " " + Pos(go.transform.position))}{life} : " + string.Join(" ; ", Summarise(parts)));
            }
            // The other players in sight, with the health bar over their heads.
            foreach (var o in Player.GetAllPlayers())
                if (o && o != p && Vector3.Distance(o.transform.position, p.transform.position) <= 150f)
                    sb.AppendLine($"  joueur {o.GetPlayerName()} {Pos(o.transform.position)} PV {o.GetHealth():0}/{o.GetMaxHealth():0}{(o.IsDead() ? " (mort)" : "")}");
            sb.AppendLine($"  HUD {p.GetPlayerName()} : PV {p.GetHealth():0}/{p.GetMaxHealth():0}, endurance {p.GetStamina():0}/{p.GetMaxStamina():0}, carte {Pos(p.transform.position)}");
            // The lights the player carries light the screen around him.
            foreach (var l in p.GetComponentsInChildren<Light>())
                if (l.enabled) sb.AppendLine($"    lumière {l.name} {Col(l.color)} ×{l.intensity:0.##}");
            foreach (var se in p.GetSEMan().GetStatusEffects())
                sb.AppendLine($"    effet {Localization.instance.Localize(se.m_name)} ({se.name}){(se.GetRemainingTime() > 0f ? $" {se.GetRemainingTime():0} s" : "")}{Stats(se)}");
            foreach (var item in p.GetInventory().GetAllItems())
                sb.AppendLine($"    {(item.m_equipped ? "équipé" : "sac")} {(item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name)} ×{item.m_stack} q{item.m_quality}{(item.m_equipped ? Gear(item) : "")}");
            // TrimEnd drops the last line break left by AppendLine.
            Say(sb.ToString().TrimEnd());
        }

        // What an effect's tooltip lists: speed, stamina regeneration, skill.
        private static string Stats(StatusEffect se)
        {
            var parts = new List<string>();
            if (se is SE_Stats s)
            {
                // The modifier is a fraction shown as a signed percentage: 0.15 prints "vitesse
                // +15 %" and -0.1 prints "vitesse -10 %".
                if (s.m_speedModifier != 0f) parts.Add($"vitesse {s.m_speedModifier * 100f:+0.#;-0.#} %");
                // A multiplier of 1 means no change, so only other values are listed.
                if (s.m_staminaRegenMultiplier != 1f) parts.Add($"récupération d'endurance ×{s.m_staminaRegenMultiplier:0.##}");
                if (s.m_skillLevel != Skills.SkillType.None && s.m_skillLevelModifier != 0f) parts.Add($"{s.m_skillLevel} {s.m_skillLevelModifier:+0.#;-0.#}");
            }
            // Returns an empty string when nothing applies, so callers can append the result
            // without a check. Gear follows the same rule.
            return parts.Count > 0 ? " : " + string.Join(", ", parts) : "";
        }

        // What a worn item's tooltip lists: its armour and resistances.
        private static string Gear(ItemDrop.ItemData item)
        {
            var parts = new List<string>();
            if (item.GetArmor() > 0f) parts.Add($"armure {item.GetArmor():0.#}");
            foreach (var m in item.m_shared.m_damageModifiers)
                if (m.m_modifier != HitData.DamageModifier.Normal) parts.Add($"{m.m_type} {m.m_modifier}");
            return parts.Count > 0 ? " : " + string.Join(", ", parts) : "";
        }

        // The skeleton as drawn: how many bones stand off the prefab's rest pose, and by how much at most.
        private static string Bones(GameObject go)
        {
            // Compares the live animator's hierarchy with the Animator in the registered prefab of
            // the same name. Returns an empty string when either one has no Animator.
            var anim = go.GetComponentInChildren<Animator>(true);
            var prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(go));
            var rest = prefab ? prefab.GetComponentInChildren<Animator>(true) : null;
            if (!anim || !rest) return "";
            int n = 0, off = 0;
            float max = 0f;
            foreach (var t in anim.GetComponentsInChildren<Transform>(true))
            {
                string path = t.name;
                // The path is built relative to the animator, the form Transform.Find expects. The
                // animator itself is matched directly to the prefab's animator.
                for (var u = t.parent; u != anim.transform && t != anim.transform; u = u.parent) path = u.name + "/" + path;
                var r = t == anim.transform ? rest.transform : rest.transform.Find(path);
                // Transforms with no counterpart in the prefab are skipped and do not count in n.
                if (!r) continue;
                n++;
                float a = Quaternion.Angle(t.localRotation, r.localRotation);
                // A bone counts as off its rest pose when it is rotated more than 0.5° or moved
                // more than 1 mm. max tracks the largest rotation of any matched bone, including
                // bones under the threshold.
                if (a > 0.5f || Vector3.Distance(t.localPosition, r.localPosition) > 0.001f) off++;
                max = Mathf.Max(max, a);
            }
            // Example: 3 of 40 bones off, the worst at 12.4°, gives ", os hors du repos 3/40
            // (jusqu'à 12°)".
            return string.Format(Inv, ", os hors du repos {0}/{1} (jusqu'à {2:0}°)", off, n, max);
        }

        // A line is seen in its colour; a closed one (a ring on the ground) across its width.
        private static string Line(LineRenderer lr)
        {
            float lo = float.MaxValue, hi = float.MinValue;
            // The ring's size is the spread of its points along x, which for a circle is its
            // diameter: points on a radius-5 circle give Ø 10.0 m. Only loops with more than two
            // points get a size, so lo and hi are never printed at their starting values.
            for (int i = 0; i < lr.positionCount; i++) { lo = Mathf.Min(lo, lr.GetPosition(i).x); hi = Mathf.Max(hi, lr.GetPosition(i).x); }
            return " " + Col(lr.startColor) + (lr.loop && lr.positionCount > 2 ? string.Format(Inv, " anneau Ø {0:0.0} m", hi - lo) : "");
        }

        // Many parts of one kind are told as a count.
        private static IEnumerable<string> Summarise(List<string> parts)
        {
            // GroupBy keeps the order in which each distinct text first appears, so the summary
            // follows the order in which the parts were found.
            foreach (var g in parts.GroupBy(x => x))
                yield return g.Count() > 1 ? $"{g.Key} ×{g.Count()}" : g.Key;
        }
    }
}
