/*
 * Implements a short dash for the local player along a path that follows the ground and is checked
 * for collisions. Tick buffers the key press and checks the set bonus, the player's state, the
 * cooldown and stamina. BuildPath fills the shared static path, and Begin charges stamina, starts
 * the cooldown effect and broadcasts an RPC. While Active, a Harmony postfix on
 * Character.UpdateMotion drives FixedStep each physics update until End lands the body, and a
 * postfix on UpdateDodge sets dodge invulnerability. RPC_Step hides the stepper through StepVanish
 * and leaves smoke on every client, while HatiVanish plays a wolf's fade effect at most once per
 * ZDOID.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Hati
{
    // Short dash along a terrain-traced path: the body is carried through pre-checked
    // points over a fraction of a second, followed by a cooldown and brief invulnerability.
    internal static class HatiStep
    {
        /// <summary>
        /// Seconds the body takes to cover the whole path. It is also sent to other clients and
        /// included in the invulnerability window.
        /// </summary>
        internal const float Duration = 0.16f;
        /// <summary>
        /// Target spacing between path samples. For example, a 5 m step is sampled 10 times at 0.5
        /// m.
        /// </summary>
        private const float SampleStep = 0.5f;
        /// <summary>
        /// Used in two ways: the ground ray starts this far above a sample, and a hit normal whose
        /// y is below 0.6 (a slope steeper than about 53 degrees) ends the path.
        /// </summary>
        private const float MaxRise = 0.6f;
        /// <summary>
        /// How far below a sample the ground ray still reaches before the sample keeps its previous
        /// height.
        /// </summary>
        private const float MaxSnapDown = 2.5f;
        /// <summary>
        /// Seconds a key press stays pending, so a press made slightly early still triggers.
        /// </summary>
        private const float Buffer = 0.35f;

        /// <summary>
        /// Stays 0 until Register runs, and Begin skips the cooldown effect while it is 0.
        /// </summary>
        internal static int CooldownHash;
        private static SE_Stats _cdSe;
        private static int _solidMask;
        private static float _pathLength;
        private static float _invulnUntil;
        private static float _readyAt;
        /// <summary>
        /// Elapsed step time, driven only by FixedStep.
        /// </summary>
        private static float _t = -1f;              // <0 = not stepping
        /// <summary>
        /// A value of -1 means no press is pending.
        /// </summary>
        private static float _bufferedUntil = -1f;
        /// <summary>
        /// Reused for every step. Index 0 is the start position and the last entry is the furthest
        /// checked point.
        /// </summary>
        private static readonly List<Vector3> _path = new List<Vector3>();

        internal static bool Active     // a step is under way
        {
            get { return _t >= 0f; }
        }

        internal static bool Invulnerable
        {
            // Covers the step itself plus StepInvulnAfter seconds after it, because _invulnUntil
            // already includes Duration.
            get { return Active || Time.time < _invulnUntil; }
        }

        internal static float Cooldown
        {
            // Read once in Begin, so the day or night value at the start of a step sets its whole
            // cooldown.
            get { return Clock.IsNight ? Cfg.StepCooldownNight.Value : Cfg.StepCooldownDay.Value; }
        }

        internal static void Register()
        {
            // Makes repeated calls add the status effect only once.
            if (_cdSe) return;

            _cdSe = ScriptableObject.CreateInstance<SE_Stats>();
            _cdSe.name = "SE_HatiStepCooldown";
            _cdSe.m_name = "$hati_step_se";
            _cdSe.m_tooltip = "$hati_step_se_tip";
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(_cdSe, false));
            CooldownHash = _cdSe.name.GetStableHashCode();
        }

        internal static void Tick(Player p)
        {
            if (!p || !Cfg.StepEnabled.Value) return;

            // A press made during a step stays pending and is evaluated once the step ends,
            // provided the buffer window has not expired.
            if (Pressed(p)) _bufferedUntil = Time.time + Buffer;
            if (Active || Time.time > _bufferedUntil) return;

            // Without the set bonus the press is dropped instead of being kept.
            if (!HasSet(p))
            {
                _bufferedUntil = -1f;
                return;
            }
            // Keep the press buffered until the current attack or dodge is over.
            if (p.InAttack() || p.InDodge()) return;
            // The pending press is consumed here, so every rejection below discards it rather than
            // retrying.
            _bufferedUntil = -1f;

            if (p.IsDead() || p.IsTeleporting() || p.InCutscene() || p.InPlaceMode()
                || p.IsDebugFlying() || p.IsStaggering())
                return;

            if (Time.time < _readyAt)
            {
                Tell(Localization.instance.Localize("$hati_step_cd",
                    Mathf.CeilToInt(_readyAt - Time.time).ToString()));
                return;
            }
            if (p.IsSwimming() || p.IsAttached() || p.InBed() || p.IsEncumbered()
                || p.GetStandingOnShip() != null)
            {
                Tell(Localization.instance.Localize("$hati_step_cant"));
                return;
            }

            float cost = Cfg.StepStamina.Value;
            if (!p.HaveStamina(cost))
            {
                if (Hud.instance) Hud.instance.StaminaBarEmptyFlash();
                return;
            }

            // Falls back from movement input to look direction to body facing, each flattened,
            // whenever the previous one is nearly zero.
            Vector3 dir = Geo.Flat(p.m_moveDir);
            if (dir.sqrMagnitude < 0.01f) dir = Geo.Flat(p.m_lookDir);
            if (dir.sqrMagnitude < 0.01f) dir = Geo.Flat(p.transform.forward);
            dir.Normalize();

            // Fails when less than 1 m of free path could be built.
            if (!BuildPath(p, dir, Cfg.StepDistance.Value))
            {
                Tell(Localization.instance.Localize("$hati_step_blocked"));
                return;
            }
            Begin(p, dir, cost);
        }

        private static bool Pressed(Player p)
        {
            // Key presses are ignored whenever TakeInput returns false.
            if (!p.TakeInput()) return false;
            KeyCode key = Cfg.StepKey.Value;
            KeyCode alt = Cfg.StepKeyAlt.Value;
            return (key != KeyCode.None && ZInput.GetKeyDown(key, false))
                || (alt != KeyCode.None && ZInput.GetKeyDown(alt, false));
        }

        internal static bool HasSet(Player p)
        {
            // A SetHash of 0 means the set effect is not known, which counts as no set bonus.
            return HatiItems.SetHash != 0 && p.GetSEMan() != null
                && p.GetSEMan().HaveStatusEffect(HatiItems.SetHash);
        }

        private static void Tell(string msg)
        {
            if (MessageHud.instance)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, msg, 0, null, false, true);
        }

        // Layers the character capsule collides with, minus characters, hitboxes,
        // items, water and effects. Falls back to the usual solid layers.
        private static int SolidMask()
        {
            // Computed on first use and then cached.
            if (_solidMask != 0) return _solidMask;

            int characterLayer = LayerMask.NameToLayer("character");
            int mask = 0;
            if (characterLayer >= 0)
            {
                // Keeps only layers that collide with the character layer, then drops the ones
                // whose names match the excluded kinds below.
                for (int layer = 0; layer < 32; layer++)
                {
                    string name = LayerMask.LayerToName(layer);
                    if (string.IsNullOrEmpty(name) || Physics.GetIgnoreLayerCollision(characterLayer, layer))
                        continue;
                    string lower = name.ToLowerInvariant();
                    if (lower.Contains("character") || lower.Contains("hitbox") || lower.Contains("item")
                        || lower.Contains("ragdoll") || lower.Contains("water") || lower.Contains("smoke")
                        || lower.Contains("effect") || lower == "ui" || lower.Contains("raycast"))
                        continue;
                    mask |= 1 << layer;
                }
            }
            // Used when the character layer does not exist or no layer passed the filter.
            if (mask == 0)
                mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            _solidMask = mask;

            // Logs the chosen layer names each time the mask is computed.
            var names = new List<string>();
            for (int layer = 0; layer < 32; layer++)
            {
                if ((mask & (1 << layer)) != 0)
                    names.Add(LayerMask.LayerToName(layer));
            }
            Log.Info("Pas de l'ombre : bloqué par " + string.Join(", ", names));
            return mask;
        }

        private static float CapsuleRadius(CapsuleCollider col)
        {
            // A missing collider gives 0.35. For example, a radius of 0.5 gives 0.425, which is
            // clamped to 0.4.
            return col ? Mathf.Clamp(col.radius * 0.85f, 0.2f, 0.4f) : 0.35f;
        }

        private static float CapsuleHeight(CapsuleCollider col)
        {
            // Never less than 1.2, so the capsule's top sphere stays above its bottom one.
            return col ? Mathf.Max(col.height, 1.2f) : 1.85f;
        }

        // Walks forward in small samples, snapping each to the ground below, and
        // stops at steep slopes or anything the capsule would hit or overlap.
        private static bool BuildPath(Player p, Vector3 dir, float maxDist)
        {
            _path.Clear();
            int mask = SolidMask();
            float radius = CapsuleRadius(p.m_collider);
            float height = CapsuleHeight(p.m_collider);

            Vector3 last = p.transform.position;
            _path.Add(last);

            // For example, 4.2 m gives ceil(8.4) = 9 samples of about 0.467 m each. A distance of
            // zero or less still gives one sample.
            int steps = Mathf.Max(1, Mathf.CeilToInt(maxDist / SampleStep));
            float stepLength = maxDist / steps;
            for (int i = 1; i <= steps; i++)
            {
                Vector3 next = last + dir * stepLength;
                RaycastHit ground;
                // The ray starts 0.7 above the sample and has length 3.2, so it finds ground from
                // 0.7 above to 2.5 below.
                if (Physics.Raycast(next + Vector3.up * (MaxRise + 0.1f), Vector3.down, out ground,
                        MaxRise + MaxSnapDown + 0.1f, mask, QueryTriggerInteraction.Ignore))
                {
                    if (ground.normal.y < MaxRise) break;
                    next.y = ground.point.y;
                }
                else
                {
                    // With no ground within reach, the sample keeps the previous height instead of
                    // dropping.
                    next.y = last.y;
                }
                next = AboveTerrain(next);

                // A level above -1000 means liquid is present. If its surface is more than 1.2
                // above the point, the point is raised, for example a surface at 10 and a point at
                // 7 gives 8.8.
                float liquid = Floating.GetLiquidLevel(next, 1f, LiquidType.All);
                if (liquid > -1000f && liquid - next.y > 1.2f)
                    next.y = liquid - 1.2f;

                Vector3 move = next - last;
                // The capsule's bottom sphere centre sits 0.3 plus the radius above the feet, so
                // small bumps below that height do not block the sweep.
                Vector3 bottom = last + Vector3.up * (0.3f + radius);
                Vector3 top = last + Vector3.up * (height - radius);
                RaycastHit hit;
                // Sweeps the capsule from the previous point to the new one, and anything hit in
                // between ends the path.
                if (move.sqrMagnitude > 0.0001f
                    && Physics.CapsuleCast(bottom, top, radius, move.normalized, out hit, move.magnitude,
                        mask, QueryTriggerInteraction.Ignore))
                    break;

                // The new point is also rejected if the capsule would overlap something while
                // standing there.
                if (Physics.CheckCapsule(next + Vector3.up * (0.3f + radius), next + Vector3.up * (height - radius),
                        radius, mask, QueryTriggerInteraction.Ignore))
                    break;

                // Points are added only after every check passes, so the path ends at the last
                // good sample.
                _path.Add(next);
                last = next;
            }

            // Sums the segment lengths. A path that holds only the start point has length 0 and is
            // rejected.
            _pathLength = 0f;
            for (int i = 1; i < _path.Count; i++)
                _pathLength += Vector3.Distance(_path[i - 1], _path[i]);
            return _pathLength >= 1f;
        }

        /// <summary>
        /// Subtracts segment lengths until the distance falls inside one. For example, segments of
        /// 0.5 and 0.5 with distance 0.7 give 0.4 of the way along the second segment. The last
        /// segment clamps, and a zero-length segment returns its end point.
        /// </summary>
        private static Vector3 PathAt(float distance)
        {
            for (int i = 1; i < _path.Count; i++)
            {
                float segment = Vector3.Distance(_path[i - 1], _path[i]);
                if (distance <= segment || i == _path.Count - 1)
                    return Vector3.Lerp(_path[i - 1], _path[i], segment > 0f ? Mathf.Clamp01(distance / segment) : 1f);
                distance -= segment;
            }
            return _path[_path.Count - 1];
        }

        private static void Begin(Player p, Vector3 dir, float cost)
        {
            // Queued actions are cleared before stamina is spent and movement starts.
            p.ClearActionQueue();
            p.UseStamina(cost);

            float cooldown = Cooldown;
            _readyAt = Time.time + cooldown;
            _t = 0f;
            // StepInvulnAfter is clamped so a negative setting cannot shorten the window below the
            // step itself.
            _invulnUntil = Time.time + Duration + Mathf.Max(0f, Cfg.StepInvulnAfter.Value);

            Quaternion facing = Quaternion.LookRotation(dir);
            p.transform.rotation = facing;
            // The rigidbody is turned as well as the transform, so physics keeps the dash facing.
            if (p.m_body) p.m_body.rotation = facing;

            if (CooldownHash != 0)
            {
                // The icon is looked up on the first step and retried on later steps while still
                // null, from the trophy item or else from the set effect.
                if (_cdSe && !_cdSe.m_icon) _cdSe.m_icon = StepIcon();
                StatusEffect se = p.GetSEMan().AddStatusEffect(CooldownHash, true, 0, 0f, -1);
                // Matches the status effect's lifetime to _readyAt, so the displayed cooldown ends
                // when a step is allowed again.
                if (se) se.m_ttl = cooldown;
            }

            // Only the two end points and the duration are sent, so other clients draw the effect
            // along a straight line rather than the traced path.
            var pkg = new ZPackage();
            pkg.Write(p.GetZDOID());
            pkg.Write(_path[0]);
            pkg.Write(_path[_path.Count - 1]);
            pkg.Write(Duration);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc.Step, new object[] { pkg });
        }

        private static Sprite StepIcon()
        {
            GameObject trophy = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("TrophyHati") : null;
            ItemDrop drop = trophy ? trophy.GetComponent<ItemDrop>() : null;
            Sprite icon = drop ? drop.m_itemData.GetIcon() : null;
            if (!icon && HatiItems.SetHash != 0 && ObjectDB.instance)
            {
                StatusEffect set = ObjectDB.instance.GetStatusEffect(HatiItems.SetHash);
                icon = set ? set.m_icon : null;
            }
            return icon;
        }

        internal static void FixedStep(Character c)
        {
            // The patch runs for every character, so only the local player's body is moved.
            if (c != Player.m_localPlayer || !c.m_body) return;
            // Dying or teleporting ends the step at the current position.
            if (c.IsDead() || c.IsTeleporting())
            {
                End(c);
                return;
            }

            // For example, with a fixed step of 0.02 s, progress reaches 1 on the 8th update.
            _t += Time.fixedDeltaTime;
            float progress = Mathf.Clamp01(_t / Duration);
            Vector3 pos = AboveTerrain(PathAt(_pathLength * progress));
            c.m_body.position = pos;
            c.transform.position = pos;
            // Velocity is zeroed and the stored air altitude is set to the current height on every
            // update, so physics adds nothing to the scripted motion.
            c.m_body.linearVelocity = Vector3.zero;
            c.m_maxAirAltitude = pos.y;
            if (progress >= 1f) End(c);
        }

        // Lands the step; if the arrival overlaps something, falls back to the
        // furthest free point of the path.
        private static void End(Character c)
        {
            // Cleared first, so the step counts as over even when the character is gone.
            _t = -1f;
            if (!c) return;

            Vector3 pos = AboveTerrain(c.transform.position);
            // Searches back from the furthest path point for a free spot. If none is free it uses
            // the start, or the current position when the path is empty.
            if (Stuck(c, pos))
            {
                Vector3 safe = _path.Count > 0 ? _path[0] : pos;
                for (int i = _path.Count - 1; i >= 0; i--)
                {
                    Vector3 candidate = AboveTerrain(_path[i]);
                    if (!Stuck(c, candidate))
                    {
                        safe = candidate;
                        break;
                    }
                }
                Log.Info("Pas de l'ombre : arrivée bloquée, retour au dernier point sûr.");
                pos = safe;
            }

            // The body is moved only when the landing point differs from where it already is.
            if ((pos - c.transform.position).sqrMagnitude > 0.0001f && c.m_body)
            {
                c.m_body.position = pos;
                c.transform.position = pos;
                c.m_body.linearVelocity = Vector3.zero;
            }
            c.m_maxAirAltitude = pos.y;
        }

        /// <summary>
        /// Raises a point to 0.02 above the zone ground height when it is below that. Points
        /// already above are returned unchanged.
        /// </summary>
        private static Vector3 AboveTerrain(Vector3 p)
        {
            ZoneSystem zones = ZoneSystem.instance;
            float ground;
            if (zones && zones.GetGroundHeight(p, out ground) && p.y < ground + 0.02f)
                p.y = ground + 0.02f;
            return p;
        }

        private static bool Stuck(Character c, Vector3 p)
        {
            float radius = CapsuleRadius(c.m_collider);
            float height = CapsuleHeight(c.m_collider);
            return Physics.CheckCapsule(p + Vector3.up * (0.3f + radius), p + Vector3.up * (height - radius),
                radius, SolidMask(), QueryTriggerInteraction.Ignore);
        }

        internal static void RPC_Step(long sender, ZPackage pkg)
        {
            ZDOID id = pkg.ReadZDOID();
            Vector3 from = pkg.ReadVector3();
            Vector3 to = pkg.ReadVector3();
            float duration = pkg.ReadSingle();

            Player me = Player.m_localPlayer;
            // Steps starting more than 150 m from the local player are ignored.
            if (!me || Vector3.Distance(me.transform.position, from) > 150f) return;

            GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
            Player stepper = go ? go.GetComponent<Player>() : null;
            if (stepper)
            {
                // Hides the stepper slightly longer than the dash, 0.03 s extra for the local
                // player and 0.15 s extra for others.
                StepVanish.Hide(stepper, duration + (stepper == me ? 0.03f : 0.15f));
                if (stepper.m_dodgeEffects != null)
                    stepper.m_dodgeEffects.Create(from, Quaternion.identity);
            }

            Vector3 up = Vector3.up;
            HatiFx.SmokeAt(from + up * 0.9f, 0.38f);
            // Three small puffs at one quarter, one half and three quarters of the straight line,
            // between larger puffs at both ends.
            for (int i = 1; i <= 3; i++)
                HatiFx.SmokeAt(Vector3.Lerp(from, to, i / 4f) + up * 0.8f, 0.2f);
            HatiFx.SmokeAt(to + up * 0.9f, 0.32f);
        }
    }

    // Hides a character's renderers for a short time, then shows them again.
    internal class StepVanish : MonoBehaviour
    {
        private float _until;
        /// <summary>
        /// Only renderers that this component turned off, so Show never re-enables ones that were
        /// already hidden.
        /// </summary>
        private readonly List<Renderer> _hidden = new List<Renderer>();

        internal static void Hide(Character c, float seconds)
        {
            StepVanish vanish = c.GetComponent<StepVanish>();
            if (!vanish) vanish = c.gameObject.AddComponent<StepVanish>();
            vanish.Begin(c, seconds);
        }

        private void Begin(Character c, float seconds)
        {
            // Restores any earlier hide first, so overlapping calls restart the timer without
            // losing track of renderers.
            Show();
            Transform root = c.m_visual ? c.m_visual.transform : c.transform;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>())
            {
                if (r && r.enabled)
                {
                    r.enabled = false;
                    _hidden.Add(r);
                }
            }
            _until = Time.time + seconds;
            // Enables Update until the hide time runs out, then Update turns the component off
            // again.
            enabled = true;
        }

        private void Update()
        {
            if (Time.time < _until) return;
            Show();
            enabled = false;
        }

        private void OnDestroy()
        {
            // Restores the renderers if the component is destroyed before the timer ends.
            Show();
        }

        private void Show()
        {
            foreach (Renderer r in _hidden)
            {
                if (r) r.enabled = true;
            }
            _hidden.Clear();
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    internal static class StepMotionPatch
    {
        private static void Postfix(Character __instance)
        {
            // FixedStep is called only while a step is running, which avoids its per-character
            // checks on other frames.
            if (HatiStep.Active)
                HatiStep.FixedStep(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateDodge")]
    internal static class StepInvulnPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !HatiStep.Invulnerable) return;
            // The dodge-invulnerable flag is written to the ZDO only when it is not already set,
            // which avoids repeated writes.
            if (__instance.m_dodgeInvincibleCached) return;

            ZDO zdo = __instance.m_nview ? __instance.m_nview.GetZDO() : null;
            if (zdo != null) zdo.Set(ZDOVars.s_dodgeinv, true);
            __instance.m_dodgeInvincibleCached = true;
        }
    }

    // Plays a fading effect where a wolf disappears, once per wolf.
    internal static class HatiVanish
    {
        /// <summary>
        /// ZDOIDs whose effect already played. The set is cleared entirely once it passes 64
        /// entries, after which an old id could play again.
        /// </summary>
        private static readonly HashSet<ZDOID> _played = new HashSet<ZDOID>();

        internal static void Send(HatiController hc)
        {
            if (!hc || hc.Zdo == null) return;

            var pkg = new ZPackage();
            pkg.Write(hc.Zdo.m_uid);
            pkg.Write(hc.transform.position);
            pkg.Write(hc.Kind);
            pkg.Write(hc.transform.lossyScale.x);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc.Vanish, new object[] { pkg });
        }

        internal static void RPC_Vanish(long sender, ZPackage pkg)
        {
            ZDOID id = pkg.ReadZDOID();
            Vector3 pos = pkg.ReadVector3();
            int kind = pkg.ReadInt();
            float scale = pkg.ReadSingle();

            // The id is marked as played before the distance check, so a distant vanish is never
            // replayed later.
            if (!_played.Add(id)) return;
            // An id added just before the clear is forgotten too, so its effect can play a second
            // time.
            if (_played.Count > 64) _played.Clear();

            Player me = Player.m_localPlayer;
            if (!me || Vector3.Distance(me.transform.position, pos) > 250f) return;

            Play(ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null, pos, kind, scale);
        }

        internal static void OnRemoved(HatiController hc, ZDOID id, float lastHealth)
        {
            // Handles only removals at near-zero health that have not played yet. Ids already
            // played through the RPC are skipped.
            if (!hc || !ZNetScene.instance || id.IsNone() || lastHealth > 0.01f) return;
            if (!_played.Add(id)) return;

            Play(hc.gameObject, hc.transform.position, hc.Kind, hc.transform.lossyScale.x);
        }

        internal static void Play(GameObject wolf, Vector3 pos, int kind, float scale)
        {
            SkinnedMeshRenderer body = null;
            if (wolf)
            {
                // Picks the skinned mesh with the most vertices. Renderers without a mesh are
                // skipped, and with none left the body stays null.
                foreach (SkinnedMeshRenderer r in wolf.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    if (!r || !r.sharedMesh) continue;
                    if (!body || r.sharedMesh.vertexCount > body.sharedMesh.vertexCount)
                        body = r;
                }
            }

            var go = new GameObject("Hati_Vanish");
            go.transform.position = pos;
            // The scale is floored at 0.5, so a tiny or zero lossy scale still gives a visible
            // effect.
            go.AddComponent<VanishFx>().Init(body, pos, kind, Mathf.Max(0.5f, scale));
        }
    }
}
