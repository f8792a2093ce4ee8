/*
 * Spawns a wolf prefab near the local player. Spawn picks the prefab for the kind and checks spawn
 * conditions unless forced. It then asks FindPoint (behind the camera) or FindWatchPost (a scored,
 * distant post) for a location, instantiates the wolf facing the player and passes its settings to
 * HatiController.InitOwner. Both searches sample random candidates and send each one through
 * Valid, which snaps the point to the ground and rejects water, steep slopes, bases and nearby
 * build pieces. The prefab fields are static shared state, so they must be assigned before Spawn
 * can succeed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Hati
{
    internal static class HatiSpawner
    {
        /// <summary>
        /// These stay null until assigned; Spawn returns false for any kind whose prefab is still
        /// missing.
        /// </summary>
        internal static GameObject HatiPrefab;
        internal static GameObject SkollPrefab;
        internal static GameObject ManaPrefab;
        internal static GameObject ShadowPrefab;

        internal static GameObject PrefabOf(WolfKind k)
        {
            // Every kind other than Mana or Skoll falls back to the Hati prefab.
            switch (k) { case WolfKind.Mana: return ManaPrefab; case WolfKind.Skoll: return SkollPrefab; default: return HatiPrefab; }
        }

        /// <summary>Tous les loups connus : Hati, Sköll et Mánagarmr.</summary>
        internal static IEnumerable<GameObject> Wolves()
        {
            // Unity's bool conversion skips unassigned prefabs, so the sequence may be empty.
            if (HatiPrefab) yield return HatiPrefab;
            if (SkollPrefab) yield return SkollPrefab;
            if (ManaPrefab) yield return ManaPrefab;
        }

        /// <summary>
        /// Fait apparaître un loup près du joueur local.
        /// Renvoie false si les conditions n'y sont pas.
        /// </summary>
        public static bool Spawn(WolfKind kind, int tier, bool fake, int grudge, int players, bool forced = false, bool watch = false, float aggro = 0f, float chance = 100f, float post = 60f, string mark = "")
        {
            Player p = Player.m_localPlayer;
            GameObject prefab = PrefabOf(kind);
            // These checks run before Allowed, so even a forced spawn needs a living local player
            // and a prefab.
            if (!p || p.IsDead() || !prefab) return false;
            // Seule Hati connaît la fausse apparition et le guet.
            if (kind != WolfKind.Hati) { fake = false; watch = false; }
            // Setting forced skips the death-grace, interior and boss checks in Allowed.
            if (!forced && !Allowed(p)) return false;

            Vector3 at;
            bool found = !watch ? FindPoint(p.transform.position, out at) : FindWatchPost(p.transform.position, aggro, post, out at);
            if (!found)
            {
                Log.Info("Aucun point d'apparition valide autour du joueur.");
                return false;
            }
            // The direction is flattened so the wolf does not pitch toward the player; if it
            // normalizes to zero, the rotation falls back to world forward.
            Vector3 toPlayer = Geo.Flat(p.transform.position - at);
            Vector3 face = toPlayer.normalized;
            GameObject go = Object.Instantiate(prefab, at, Quaternion.LookRotation(face == Vector3.zero ? Vector3.forward : face));
            HatiController h = go.GetComponent<HatiController>();
            if (!h) { Log.Error("Prefab Hati sans HatiController."); return false; }
            h.InitOwner(tier, fake, grudge, players, forced, watch, aggro, chance, post, mark);
            // For Hati, a fake spawn is labelled before a watch spawn; the label is only used for
            // the log line.
            string label = kind == WolfKind.Mana ? "Mánagarmr" : kind == WolfKind.Skoll ? "Sköll" : (fake ? "Fausse apparition" : (watch ? "Veilleur" : "Hati"));
            Log.Info(string.Format("{0} T{1} à {2:0} m de {3}", label, tier, Geo.FlatDistance(at, p.transform.position), p.GetPlayerName()) + (watch ? string.Format(" (rayon {0:0} m)", aggro) : ""));
            return true;
        }

        private static bool Allowed(Player p)
        {
            // The checks run in order (recent death, interior, then any living boss within
            // BossFightRange), and the first one that fails logs its reason.
            if (HatiRuntime.SecondsSinceDeath < Cfg.DeathGraceSeconds.Value) { Log.Info("Refus : mort trop récente."); return false; }
            if (p.InInterior()) { Log.Info("Refus : joueur à l'intérieur."); return false; }
            // Combat de boss en cours à portée : pas d'apparition.
            foreach (Character c in Character.GetAllCharacters())
            {
                // Hati's own wolves are skipped, so a wolf flagged as a boss never blocks another
                // spawn.
                if (!c || !c.m_boss || c.IsDead() || c.GetComponent<HatiController>()) continue;
                if (Vector3.Distance(c.transform.position, p.transform.position) <= Cfg.BossFightRange.Value)
                {
                    Log.Info("Refus : combat de boss en cours (" + c.m_name + ").");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Un point d'apparition valide : d'abord derrière la caméra, puis tout
        /// autour du joueur, plus loin si besoin.
        /// </summary>
        public static bool FindPoint(Vector3 origin, out Vector3 result)
        {
            // Derrière le joueur d'abord.
            Vector3 fwd = GameCamera.instance ? Geo.Flat(GameCamera.instance.transform.forward).normalized : Vector3.forward;
            if (fwd == Vector3.zero) fwd = Vector3.forward;
            // The yaw points away from the camera. Example: with the camera looking along +Z,
            // Atan2(0, -1) gives 180°, and rotating forward by 180° gives -Z, behind the player.
            float baseYaw = Mathf.Atan2(-fwd.x, -fwd.z) * Mathf.Rad2Deg;

            // There are 50 tries: the first 30 stay within ±60° of behind at SpawnMin–SpawnMax,
            // and the last 20 use any bearing at SpawnMin–SpawnFallback. The first valid point is
            // returned, with its height already snapped by Valid.
            for (int i = 0; i < 50; i++)
            {
                bool near = i < 30;
                float r = near ? Random.Range(Cfg.SpawnMin.Value, Cfg.SpawnMax.Value) : Random.Range(Cfg.SpawnMin.Value, Cfg.SpawnFallback.Value);
                float yaw = near ? baseYaw + Random.Range(-60f, 60f) : Random.Range(0f, 360f);
                Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                Vector3 c = origin + dir * r;
                if (Valid(ref c)) { result = c; return true; }
            }
            result = Vector3.zero; return false;
        }

        /// <summary>
        /// Le plantage d'un guet : un point valide, éloigné d'au moins aggro + 5 m,
        /// noté pour sa vue sur le joueur, sa hauteur et la direction de la caméra.
        /// Si rien n'est trouvé au-delà de ce rayon, on cherche un peu plus près,
        /// avec une pénalité.
        /// </summary>
        public static bool FindWatchPost(Vector3 origin, float aggro, float post, out Vector3 result, Vector3 fwdOverride = default)
        {
            // The terrain mask is looked up once; -1 marks it as not yet read.
            if (_terrainMask < 0) _terrainMask = LayerMask.GetMask("terrain");
            // Example: with aggro 40 and post 60 the floor is 60; with aggro 70 it becomes 75.
            float floor = Mathf.Max(post, aggro + 5f);
            Vector3 fwd = fwdOverride != Vector3.zero ? fwdOverride
                        : (GameCamera.instance ? Geo.Flat(GameCamera.instance.transform.forward).normalized : Vector3.forward);
            if (fwd == Vector3.zero) fwd = Vector3.forward;
            // Unlike FindPoint, this yaw faces along the camera, not behind it.
            float baseYaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
            float best = float.MinValue; result = Vector3.zero;
            // Tries 0–31 sample a ±75° cone and later tries use any bearing. Tries 0–47 sit at
            // 1–1.08× floor. If nothing has scored by try 48, tries 48–71 come closer, at
            // 0.8–0.97× floor but never under aggro + 5. Example: floor 60, aggro 40 gives 48–58.2
            // m.
            for (int i = 0; i < 72; i++)
            {
                if (i == 48 && best > float.MinValue) break;
                bool inCone = i < 32;
                float yaw = inCone ? baseYaw + Random.Range(-75f, 75f) : Random.Range(0f, 360f);
                float d = i < 48 ? floor * Random.Range(1f, 1.08f) : Mathf.Max(aggro + 5f, floor * Random.Range(0.8f, 0.97f));
                Vector3 c = origin + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * d;
                // Valid only rewrites c.y, so the flat distance stays the sampled radius.
                if (!Valid(ref c) || Geo.FlatDistance(c, origin) < aggro + 4f) continue;
                Vector3 from = new Vector3(c.x, c.y + 1.6f, c.z);
                Vector3 to = origin + Vector3.up * 1.7f;
                // The score adds 30 when no terrain blocks the line from 1.6 m above the candidate
                // to 1.7 m above the player. It adds the height gain clamped to -10..25, 8 inside
                // the cone and 0–6 of jitter, and subtracts 10 for the closer pass. Example: a
                // visible point 12 m higher in the cone scores 50–56.
                float score = (Physics.Linecast(from, to, _terrainMask) ? 0f : 30f)
                              + Mathf.Clamp(c.y - origin.y, -10f, 25f)
                              + (inCone ? 8f : 0f) + Random.Range(0f, 6f)
                              - (i >= 48 ? 10f : 0f);
                if (score > best) { best = score; result = c; }
            }
            // The method succeeds if any candidate passed; result holds the highest-scoring one.
            return best > float.MinValue;
        }

        /// <summary>
        /// This list is shared by every Valid call and cleared before each piece query.
        /// </summary>
        static readonly List<Piece> _pieces = new List<Piece>();
        static int _terrainMask = -1;

        /// <summary>La porte de validité commune à toutes les cibles d'apparition : terrain plat et non aménagé, loin des bases.</summary>
        public static bool Valid(ref Vector3 c)
        {
            // The point must have a loaded zone and ground at least 0.5 m above water level.
            if (!ZoneSystem.instance) return false;
            if (!ZoneSystem.instance.IsZoneLoaded(c)) return false;
            float g = ZoneSystem.instance.GetGroundHeight(c);
            if (g < ZoneSystem.instance.m_waterLevel + 0.5f) return false;
            // The slope is found by sampling ground 2 m either side along x and along z. The
            // steeper difference is divided by the 4 m span and turned into degrees. Example: a 2
            // m rise gives atan(0.5) ≈ 26.6°.
            float slope = Mathf.Atan(Mathf.Max(
                Mathf.Abs(ZoneSystem.instance.GetGroundHeight(c + new Vector3(2, 0, 0)) - ZoneSystem.instance.GetGroundHeight(c - new Vector3(2, 0, 0))),
                Mathf.Abs(ZoneSystem.instance.GetGroundHeight(c + new Vector3(0, 0, 2)) - ZoneSystem.instance.GetGroundHeight(c - new Vector3(0, 0, 2))))
                / 4f) * Mathf.Rad2Deg;
            if (slope > Cfg.MaxSlope.Value) return false;
            // The height is snapped before the base and piece tests so they run at ground level;
            // callers receive the snapped point through ref, but a point rejected earlier keeps
            // its original height.
            c.y = g;
            if (Geo.InBase(c, Cfg.BaseClearance.Value)) return false;
            _pieces.Clear();
            Piece.GetAllPiecesInRadius(c, Cfg.BuildClearance.Value, _pieces);
            if (_pieces.Count > 0) return false;
            return true;
        }

        /// <summary>Un point au hasard autour d'un centre, posé au sol — pour les corbeaux.</summary>
        public static Vector3 Around(Vector3 center, float rMin, float rMax)
        {
            // Around makes 12 tries and rejects only points under water level + 0.3 m, with no
            // slope or base check. It places the point 0.2 m above ground and falls back to 0.5 m
            // above the centre.
            for (int i = 0; i < 12; i++)
            {
                Vector3 c = center + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * Random.Range(rMin, rMax);
                float g = ZoneSystem.instance.GetGroundHeight(c);
                if (g < ZoneSystem.instance.m_waterLevel + 0.3f) continue;
                c.y = g + 0.2f;
                return c;
            }
            return center + Vector3.up * 0.5f;
        }
    }
}
