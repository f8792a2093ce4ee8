/*
 * Builds and drives Hati's visual and sound effects on each client. Broadcast and SendFx route a
 * package to every peer, and the RPC_ handlers read its fields back in the order they were
 * written; most handlers act only when the local player is within a set distance. FireFieldFx
 * builds a burning ring from two particle systems, a point light and, for lava, glowing ground
 * cracks. Update then fades these with a shared envelope, and the object destroys itself. HatiFx
 * lazily builds two cached materials that these effects share. It plays howls by borrowing the
 * sound effects of the Hati prefab's MonsterAI.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Hati
{
    // --- l'embrasement du champ d'Hati, effet propre ------------------------
    // Flammes sur l'anneau du cercle, fumée qui monte avant de s'étaler,
    // lumière à la flamme, et des fissures de braises au sol.
    internal class FireFieldFx : MonoBehaviour
    {
        private ParticleSystem _flames;
        private ParticleSystem _smoke;
        private Light _light;
        /// <summary>
        /// Active duration in seconds, at least 0.5. Emission stops once _t passes it, and the
        /// fade-out envelope ends there.
        /// </summary>
        private float _life;
        /// <summary>
        /// Seconds accumulated by Update since the component's first frame. It drives the envelope
        /// and the noise in the flicker.
        /// </summary>
        private float _t;
        private float _rOut;
        private int _kind;

        /// <summary>
        /// Expects rIn &lt;= rOut. Area is the ring's surface and sets both emission rates. For
        /// example, rIn=2 and rOut=4 give about 37.7, which is 121 flames per second (45 for lava)
        /// and 9.4 smoke particles per second, each within its clamp.
        /// </summary>
        internal void Init(int kind, float rIn, float rOut, float seconds)
        {
            _kind = kind;
            _life = Mathf.Max(0.5f, seconds);
            _rOut = rOut;
            Material mat = HatiFx.SoftParticle;
            // Without the soft material nothing can be drawn, so the whole effect is removed at
            // once.
            if (!mat) { Destroy(gameObject); return; }
            float area = Mathf.PI * (rOut * rOut - rIn * rIn);

            _flames = MakePs("Flames", mat);
            {
                var main = _flames.main;
                main.loop = true; main.duration = 1f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 2.2f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.5f, kind == HatiFields.Lava ? 1f : 1.5f);
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(1f, 0.75f, 0.3f, 0.85f), new Color(1f, 0.38f, 0.08f, 0.8f));
                main.gravityModifier = -0.25f;
                main.maxParticles = 900;
                var em = _flames.emission;
                // Lava uses a lower rate and smaller flames than other kinds, because its cracks
                // carry part of the look.
                em.rateOverTime = Mathf.Clamp(area * (kind == HatiFields.Lava ? 1.2f : 3.2f), 20f, 420f);
                // L'anneau du cercle.
                var shape = _flames.shape;
                shape.shapeType = ParticleSystemShapeType.Circle;
                shape.radius = Mathf.Max(0.3f, rOut);
                // The thickness is the fraction of the radius measured in from the edge. With 2
                // and 4 it is 0.5, so flames spawn only between radius 2 and 4. A near-zero rOut
                // falls back to a full disc instead of dividing by zero.
                shape.radiusThickness = rOut > 0.01f ? Mathf.Clamp01((rOut - rIn) / rOut) : 1f;
                // Turns the shape's circle from its default plane to lie flat on the ground.
                shape.rotation = new Vector3(90f, 0f, 0f);
                var col = _flames.colorOverLifetime;
                col.enabled = true;
                var g = new Gradient();
                g.SetKeys(new[]
                {
                    new GradientColorKey(new Color(1f, 0.9f, 0.55f), 0f),
                    new GradientColorKey(new Color(1f, 0.4f, 0.08f), 0.45f),
                    new GradientColorKey(new Color(0.25f, 0.08f, 0.03f), 1f)
                }, new[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.12f),
                    new GradientAlphaKey(0.5f, 0.6f), new GradientAlphaKey(0f, 1f)
                });
                col.color = new ParticleSystem.MinMaxGradient(g);
                var size = _flames.sizeOverLifetime;
                size.enabled = true;
                size.size = new ParticleSystem.MinMaxCurve(1f,
                    AnimationCurve.Linear(0f, 1f, 1f, 0.3f));
                _flames.Play();
            }

            // La fumée : elle s'efface à l'approche de la caméra.
            _smoke = MakePs("Smoke", mat);
            // Added before setup. NearCameraFade is a separate component that handles the fade
            // itself.
            _smoke.gameObject.AddComponent<NearCameraFade>();
            {
                var main = _smoke.main;
                main.loop = true; main.duration = 1f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(2f, 3.5f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.5f);
                main.startSize = new ParticleSystem.MinMaxCurve(1.5f, 3.5f);
                main.startColor = new Color(0.12f, 0.1f, 0.09f, 0.35f);
                main.gravityModifier = -0.08f; // la fumée monte avant de s'étaler
                main.maxParticles = 200;
                var em = _smoke.emission;
                em.rateOverTime = Mathf.Clamp(area * 0.25f, 4f, 40f);
                var shape = _smoke.shape;
                shape.shapeType = ParticleSystemShapeType.Circle;
                shape.radius = Mathf.Max(0.3f, rOut);
                shape.rotation = new Vector3(90f, 0f, 0f);
                var col = _smoke.colorOverLifetime;
                col.enabled = true;
                var g = new Gradient();
                g.SetKeys(new[]
                {
                    new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f)
                }, new[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f),
                    new GradientAlphaKey(0f, 1f)
                });
                col.color = new ParticleSystem.MinMaxGradient(g);
                _smoke.Play();
            }

            // La lumière de la flamme.
            {
                var lightObj = new GameObject("Light");
                lightObj.transform.SetParent(transform, false);
                lightObj.transform.localPosition = Vector3.up * 1.2f;
                _light = lightObj.AddComponent<Light>();
                _light.type = LightType.Point;
                _light.color = new Color(1f, 0.48f, 0.15f);
                // Reach grows with the ring but never drops below 6. For example, rOut=4 gives a
                // range of 10.
                _light.range = Mathf.Max(6f, rOut * 2.5f);
                _light.intensity = 0f; // l'éclosion, puis le vacillement
                _light.shadows = LightShadows.None;
            }

            // Les fissures : des lignes brisées autour du centre, incandescentes
            if (kind == HatiFields.Lava) BuildCracks(rOut);

            // The extra 4 s lets smoke particles, which live up to 3.5 s, finish after emission
            // stops at _life.
            Destroy(gameObject, _life + 4f);
        }

        /// <summary>
        /// Creates a child particle system that is stopped, uses world space and does not cast
        /// shadows. It stops the system at once because Unity rejects changes to duration while a
        /// system plays. World space keeps particles where they were emitted.
        /// </summary>
        private ParticleSystem MakePs(string name, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = false;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return ps;
        }

        private void BuildCracks(float r)
        {
            // The seed comes from the position, so the same spot always gives the same crack
            // pattern. For example, x=10 and z=20 give 130+140=270.
            var rng = new System.Random(Mathf.RoundToInt(transform.position.x * 13f +
                                                         transform.position.z * 7f));
            float R(float min, float max) => min + (float)rng.NextDouble() * (max - min);

            // Fissures ancrées au sol : des lignes brisées qui partent du centre
            // et s'écartent, au ras de la surface.
            int n = 8;
            var cracks = new List<LineRenderer>();
            for (int c = 0; c < n; c++)
            {
                var go = new GameObject("Crack");
                go.transform.SetParent(transform, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.material = HatiFx.Unlit;
                lr.useWorldSpace = true;
                // With the object tilted 90° about X, the strip's width lies in the ground plane
                // instead of turning to face the camera.
                lr.alignment = LineAlignment.TransformZ;
                go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.numCapVertices = 2;
                int points = 8;
                lr.positionCount = points;
                // The n spokes are spaced evenly around the circle, and each is shifted by up to
                // 0.3 of a slot so they don't look regular.
                float ang = (c + R(-0.3f, 0.3f)) * Mathf.PI * 2f / n;
                // Each crack runs 75% to 105% of the outer radius.
                float len = r * R(0.75f, 1.05f);
                Vector3 o = transform.position;
                for (int i = 0; i < points; i++)
                {
                    // t goes from 0 to 1 across the points, so the first point sits at the centre
                    // and the last at full length.
                    float t = i / (float)(points - 1);
                    // The heading drifts by up to 0.35 rad at each point, which turns a straight
                    // spoke into a broken line.
                    ang += R(-0.35f, 0.35f);
                    Vector3 p = o + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * (len * t);
                    // Each point snaps to the ground height plus a small lift, so the line follows
                    // the terrain without sinking into it. Without a ZoneSystem the points stay at
                    // the object's height. Positions are fixed in world space and won't follow if
                    // the object moves.
                    p.y = (ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(p) : p.y) + 0.07f;
                    lr.SetPosition(i, p);
                }
                // Épaisseur décroissante du centre au bout : une gerçure, pas un fil
                lr.widthCurve = new AnimationCurve(new Keyframe(0f, 0.45f), new Keyframe(1f, 0.06f));
                cracks.Add(lr);
            }
            _cracks = cracks.ToArray();
        }

        /// <summary>
        /// Starts as an empty array, so Update's loop works for kinds that build no cracks.
        /// </summary>
        private LineRenderer[] _cracks = new LineRenderer[0];

        private void Update()
        {
            _t += Time.deltaTime;
            // The effect rises over the first 0.25 s and falls over the last 1.2 s of _life. For
            // example, with _life=10 and _t=9.4, fade is 0.5. After _life both values clamp to 0.
            float appear = Mathf.Clamp01(_t / 0.25f);
            float fade = Mathf.Clamp01((_life - _t) / 1.2f);
            float envelope = appear * fade;

            if (_flames)
            {
                var em = _flames.emission;
                // Only new emission stops. Live particles play out until the object is destroyed.
                if (_t > _life) em.enabled = false;
            }
            if (_smoke && _t > _life) { var em = _smoke.emission; em.enabled = false; }

            if (_light)
            {
                // Vacillant, comme toute flamme
                float flicker = 0.75f + 0.25f * Mathf.PerlinNoise(_t * 6f, 0.7f);
                _light.intensity = 3.2f * envelope * flicker;
            }
            if (_cracks != null)
                foreach (var lr in _cracks)
                {
                    if (!lr) continue;
                    int id = lr.GetInstanceID();
                    // The instance id gives each crack its own noise row, so the cracks pulse out
                    // of step. For example, with envelope 1 and noise 0.5, heat is 0.85, which
                    // gives green 0.63 and alpha 0.94.
                    float heat = (0.7f + 0.3f * Mathf.PerlinNoise(_t * 4f, id * 0.01f)) * envelope;
                    Color c = new Color(1f, 0.42f + 0.25f * heat, 0.08f, Mathf.Clamp01(heat * 1.1f));
                    lr.startColor = c;
                    // The tip is less green and has 70% of the alpha, so each crack cools towards
                    // its end.
                    lr.endColor = new Color(c.r, c.g * 0.8f, c.b, c.a * 0.7f);
                }
        }
    }

    internal static class HatiFx
    {
        /// <summary>
        /// Sends a message key, a position and a range to every peer. RPC_Msg reads the fields back
        /// in this same order.
        /// </summary>
        internal static void Broadcast(string key, Vector3 pos, float range)
        {
            var pkg = new ZPackage();
            pkg.Write(key);
            pkg.Write(pos);
            pkg.Write(range);
            // The message goes to everybody, and each receiver decides for itself whether it is
            // close enough to show it.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc.Msg, pkg);
        }

        /// <summary>
        /// The field order must match RPC_Fx: type, then position, then scale.
        /// </summary>
        internal static void SendFx(int type, Vector3 pos, float scale)
        {
            var pkg = new ZPackage();
            pkg.Write(type);
            pkg.Write(pos);
            pkg.Write(scale);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc.Fx, pkg);
        }

        internal static void RPC_Msg(long sender, ZPackage pkg)
        {
            string key = pkg.ReadString();
            Vector3 pos = pkg.ReadVector3();
            float range = pkg.ReadSingle();
            var player = Player.m_localPlayer;
            // Stops when there is no local player or the player is farther than range from pos.
            if (!player || Vector3.Distance(player.transform.position, pos) > range) return;
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, key, 0, null, false, true);
        }

        internal static void RPC_Fx(long sender, ZPackage pkg)
        {
            int type = pkg.ReadInt();
            Vector3 pos = pkg.ReadVector3();
            float scale = pkg.ReadSingle();
            // Peers more than 200 away from the position draw nothing.
            if (!Near(pos, 200f)) return;
            switch (type)
            {
                case 3: Flash(pos, new Color(1f, 0.82f, 0.45f), 45f * scale, 1.6f); break;
                case 4: Flash(pos, new Color(1f, 0.9f, 0.55f), 14f * scale, 0.8f); break;
                // Type 5 is a dark burst at 60% scale plus a camera shake that reaches 40 units.
                // Type 2 is smoke at 60% scale, and every other unlisted type is smoke at full
                // scale.
                case 5: SmokeBurst(pos, scale * 0.6f); Shake(pos, 0.025f, 40f); break;
                default: Smoke(pos, type == 2 ? scale * 0.6f : scale); break;
            }
        }

        internal static void RPC_Howl(long sender, ZPackage pkg)
        {
            ZDOID id = pkg.ReadZDOID();
            Vector3 pos = pkg.ReadVector3();
            float radius = pkg.ReadSingle();
            bool charm = pkg.ReadBool();
            // The flag is read only if bytes remain after the charm flag, so a package that leaves
            // it out counts as not hot.
            bool hot = pkg.GetPos() < pkg.Size() && pkg.ReadBool(); // traînée de feu
            GameObject hatiObj = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
            var ctrl = hatiObj ? hatiObj.GetComponent<HatiController>() : null;
            if (ctrl && ctrl.Look) ctrl.Look.PlayHowl(charm);
            // The blast starts from Hati's head when its controller and look are found. Otherwise
            // it starts 3 units above pos.
            Vector3 mouth = ctrl && ctrl.Look ? ctrl.Look.HeadPoint : pos + Vector3.up * 3f;
            HatiHowlFx.Blast(pos, mouth, Cfg.ShockRadius.Value, radius, charm, hot);
            // Only a howl that is not hot puts out fires within the radius.
            if (!hot) FireSnuff.SnuffAround(pos, radius);
        }

        internal static void RPC_HowlStart(long sender, ZPackage pkg)
        {
            ZDOID id = pkg.ReadZDOID();
            Vector3 pos = pkg.ReadVector3();
            float radius = pkg.ReadSingle();
            bool charm = pkg.ReadBool();
            bool hot = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
            if (Near(pos, 150f))
            {
                // The warning ring shows only for players within 150, but the windup animation and
                // effect below always run.
                var go = new GameObject("Hati_Tell") { transform = { position = pos } };
                var tell = go.AddComponent<TellRing>();
                tell.Radius = radius;
                if (hot) tell.Tint = HatiLook.Hot(tell.Tint);
            }
            var hatiObj = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
            var ctrl = hatiObj ? hatiObj.GetComponent<HatiController>() : null;
            if (ctrl && ctrl.Look) ctrl.Look.PlayWindup();
            // The effect scale follows Hati's size relative to 4.5, with a floor of 0.3. For
            // example, a lossy scale of 9 gives 2. It defaults to 1 when the controller isn't
            // found.
            float scale = ctrl ? Mathf.Max(0.3f, ctrl.transform.lossyScale.x / 4.5f) : 1f;
            HatiHowlFx.Windup(pos, scale, charm, hot);
        }

        /// <summary>
        /// Picks both the effect list and the hearing distances in PlayHowlSound.
        /// </summary>
        internal enum Sound { Howl, Growl, Warning, Distant }

        private static GameObject _smoke;
        /// <summary>
        /// Set after the first search, so a search that finds no prefab is not repeated.
        /// </summary>
        private static bool _smokeSearched;
        private static Material _soft;
        private static Material _unlit; // FireFieldFx : lignes des fissures

        internal static void HowlFallback(Vector3 pos, float pitch) => PlayHowlSound(pos, pitch, 1f, Sound.Howl);

        // --- annonce des cercles -------------------------------------------------
        internal static void Ring(Vector3 pos, float radius, float life, Color tint, bool calm = false)
        {
            // Rings appear only while FxDebug.Rings is on and the local player is within 150.
            if (!FxDebug.Rings || !Near(pos, 150f)) return;
            var go = new GameObject("Hati_Tell") { transform = { position = pos } };
            var tell = go.AddComponent<TellRing>();
            tell.Radius = radius;
            tell.Life = life;
            tell.Tint = tint;
            tell.Calm = calm;
        }


        // Le choc : la caméra du joueur tremble, selon le réglage de secousse.
        internal static void Shake(Vector3 pos, float strength, float range = 60f)
        {
            float setting = Cfg.CameraShake.Value;
            // A setting of zero or below turns shaking off. Otherwise the setting scales the
            // strength.
            if (setting <= 0f || !GameCamera.instance) return;
            GameCamera.instance.AddShake(pos, range, strength * setting, false);
        }

        internal static void Growl(Vector3 pos, float pitch) => PlayHowlSound(pos, pitch, 1f, Sound.Growl);

        internal static void RPC_Warn(long sender, ZPackage pkg)
        {
            Vector3 pos = pkg.ReadVector3();
            float radius = pkg.ReadSingle();
            // Heard out to 60 beyond the warned radius.
            if (Near(pos, radius + 60f)) PlayHowlSound(pos, 0.62f, 1f, Sound.Warning);
        }

        internal static void RPC_Tell(long sender, ZPackage pkg)
        {
            Vector3 pos = pkg.ReadVector3();
            float radius = pkg.ReadSingle();
            // This handler creates a ring with only a radius, so TellRing's own defaults decide
            // its life and tint.
            if (!FxDebug.Rings || !Near(pos, 150f)) return;
            var go = new GameObject("Hati_Tell") { transform = { position = pos } };
            go.AddComponent<TellRing>().Radius = radius;
        }

        /// <summary>
        /// Built once and cached. It returns null when the shader can't be found, and callers then
        /// give up on their effect.
        /// </summary>
        internal static Material SoftParticle
        {
            get
            {
                if (_soft) return _soft;
                // La texture de fumée est dessinée ici, sur le shader Sprites/Default.
                var sh = Shader.Find("Sprites/Default");
                if (!sh) return null;
                const int S = 64;
                var tex = new Texture2D(S, S, TextureFormat.RGBA32, false)
                    { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear,
                      name = "Hati_SoftParticle" };
                for (int y = 0; y < S; y++)
                    for (int x = 0; x < S; x++)
                    {
                        // Maps each pixel centre to the range -1 to 1. For example, x=32 gives
                        // u=0.015625, so the disc is centred and reaches 0 at the texture's edge.
                        float u = (x + 0.5f) / S * 2f - 1f, v = (y + 0.5f) / S * 2f - 1f;
                        // Disque aux bords doux
                        float edge = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v));
                        edge = edge * edge * (3f - 2f * edge); // smoothstep d'arête
                        // Matière irrégulière : sans cela les bords bien doux bandent
                        // entre eux au lieu de se fondre.
                        edge *= 0.75f + 0.25f * Mathf.PerlinNoise(x * 0.12f + 3.1f, y * 0.12f + 7.7f);
                        // The colour stays white so that each particle system's own start colour
                        // tints it. Only alpha carries the shape.
                        tex.SetPixel(x, y, new Color(1f, 1f, 1f, edge));
                    }
                tex.Apply();
                _soft = new Material(sh) { mainTexture = tex, name = "Hati_Smoke" };
                return _soft;
            }
        }

        /// <summary>
        /// Public entry point for the dark burst, at the scale the caller gives.
        /// </summary>
        internal static void SmokeAt(Vector3 pos, float scale) => SmokeBurst(pos, scale);

        // Une bouffée de fumée sombre, tirée de la texture douce.
        private static void SmokeBurst(Vector3 pos, float scale)
        {
            var mat = SoftParticle;
            if (!mat) return;
            var go = new GameObject("Hati_SmokeBurst");
            go.transform.position = pos;
            var ps = go.AddComponent<ParticleSystem>();
            go.AddComponent<NearCameraFade>();
            // Stopped first so that duration can be set. The burst then plays once and is removed
            // after 4.5 s, which is longer than the 3.2 s maximum particle lifetime.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.duration = 0.5f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 3.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1f * scale, 3.5f * scale);
            main.startSize = new ParticleSystem.MinMaxCurve(1.5f * scale, 3.5f * scale);
            main.startColor = new Color(0.02f, 0.02f, 0.025f, 0.8f);
            main.gravityModifier = -0.05f;
            main.simulationSpace = ParticleSystemSimulationSpace.World; // doit suivre le monde, pas le lanceur
            main.maxParticles = 80;
            var em = ps.emission;
            em.rateOverTime = 0f;
            // All 60 particles come out at once, and no continuous emission follows.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)60) });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // The scale multiplies speed, size and spawn radius alike. RPC_Fx type 5 passes 60% of
            // the sent scale.
            shape.radius = 1.2f * scale;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(new[]
            {
                new GradientColorKey(Color.black, 0f), new GradientColorKey(Color.black, 1f)
            }, new[]
            {
                new GradientAlphaKey(0.85f, 0f), new GradientAlphaKey(0.5f, 0.5f),
                new GradientAlphaKey(0f, 1f)
            });
            col.color = new ParticleSystem.MinMaxGradient(grad);
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 0.6f, 1f, 1.6f));
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
            ps.Play();
            Object.Destroy(go, 4.5f);
        }

        internal static Material Unlit
        {
            get
            {
                // Built on first use and cached. It stays null if the shader is missing, which
                // leaves the crack lines without a material.
                if (!_unlit)
                {
                    var sh = Shader.Find("Sprites/Default");
                    if (sh) _unlit = new Material(sh);
                }
                return _unlit;
            }
        }

        internal static void Flash(Vector3 pos, Color color, float range, float seconds)
        {
            // Lights can be switched off with FxDebug.Lights.
            if (!FxDebug.Lights) return;
            var go = new GameObject("Hati_Flash") { transform = { position = pos } };
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = range;
            l.intensity = 2.5f;
            l.color = color;
            l.shadows = LightShadows.None;
            var fade = go.AddComponent<FlashFade>();
            fade.Seconds = seconds;
            // The object lives exactly as long as FlashFade is told to fade.
            Object.Destroy(go, seconds);
        }

        /// <summary>Un hurlement d'assez loin pour n'être pas rapporté pour lui-même : premier signe.</summary>
        internal static void DistantHowl()
        {
            var player = Player.m_localPlayer;
            // No howl is played while the local player is indoors.
            if (!player || player.InInterior()) return;
            // La direction est tirée au sort.
            Vector3 dir = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
            // The sound source sits 90 units from the player in a random horizontal direction.
            Vector3 pos = player.transform.position + dir * 90f;
            // DistantVoice is tried first, and the monster's own sound plays only when it returns
            // false.
            if (!HatiHowlFx.DistantVoice(pos, 0.85f, 0.8f))
                PlayHowlSound(pos, 0.62f, 0.8f, Sound.Distant);
        }

        private static void PlayHowlSound(Vector3 pos, float pitch, float volume, Sound kind)
        {
            var prefab = HatiSpawner.HatiPrefab;
            var monster = prefab ? prefab.GetComponent<MonsterAI>() : null;
            // Nothing plays until the Hati prefab and its MonsterAI exist.
            if (monster == null) return;
            bool hasIdle = monster.m_idleSound != null && monster.m_idleSound.m_effectPrefabs != null &&
                           monster.m_idleSound.m_effectPrefabs.Length > 0;
            bool hasAlerted = monster.m_alertedEffects != null && monster.m_alertedEffects.m_effectPrefabs != null &&
                              monster.m_alertedEffects.m_effectPrefabs.Length > 0;
            // Growl and Warning prefer the alerted effects. Every kind otherwise takes the idle
            // sound and falls back to the alerted effects when the idle list is empty.
            EffectList effects = (kind == Sound.Growl || kind == Sound.Warning) && hasAlerted
                ? monster.m_alertedEffects
                : (hasIdle ? monster.m_idleSound : monster.m_alertedEffects);
            if (effects == null) return;

            float min, max;
            switch (kind)
            {
                case Sound.Howl: min = 45f; max = 320f; break;
                case Sound.Warning: min = 45f; max = 170f; break;
                case Sound.Distant: min = 30f; max = 260f; break;
                default: min = 15f; max = 90f; break;
            }

            bool loud = kind == Sound.Howl || kind == Sound.Warning;
            // Howl and Warning play twice. The second take is lower, at 75% pitch, and quieter,
            // with a 1.2 factor instead of 1.6.
            int reps = loud ? 2 : 1;

            // Plafond de sources levé le temps de la lecture pour que plusieurs sons
            // à la suite se superposent au lieu de se taire l'un l'autre.
            var saved = new List<(ZSFX fx, int maxConcurrent)>();
            // This changes the prefabs themselves, so the original caps are saved in order to
            // restore them afterwards.
            foreach (var e in effects.m_effectPrefabs)
                if (e != null && e.m_prefab)
                    foreach (var fx in e.m_prefab.GetComponentsInChildren<ZSFX>(true))
                    { saved.Add((fx, fx.m_maxConcurrentSources)); fx.m_maxConcurrentSources = 0; }
            try
            {
                for (int rep = 0; rep < reps; rep++)
                {
                    var instances = effects.Create(pos, Quaternion.identity, null, 1f);
                    if (instances == null) return;
                    float p = pitch * (rep == 0 ? 1f : 0.75f);
                    foreach (var inst in instances)
                        if (inst)
                        {
                            foreach (var fx in inst.GetComponentsInChildren<ZSFX>())
                            { fx.m_vol = Mathf.Clamp01(Mathf.Max(fx.m_vol, 0.6f) * volume * (rep == 0 ? 1.6f : 1.2f));
                              fx.SetPitchModifier(p); }
                            foreach (var a in inst.GetComponentsInChildren<AudioSource>())
                            { a.rolloffMode = AudioRolloffMode.Linear;
                              // Linear rolloff sets the range at which the sound fades from full
                              // to silent. Priority 0 is the highest Unity gives, so these sources
                              // are the last to be culled.
                              a.minDistance = min; a.maxDistance = max; a.priority = 0; }
                        }
                }
            }
            finally { foreach (var (fx, maxConcurrent) in saved) if (fx) fx.m_maxConcurrentSources = maxConcurrent; }
        }

        private static void Smoke(Vector3 pos, float scale)
        {
            if (!_smokeSearched) { _smoke = FindSmoke(); _smokeSearched = true; }
            // Falls back to the generated dark burst when the game has no smoke prefab.
            if (!_smoke) { SmokeBurst(pos, scale); return; }

            var go = Object.Instantiate(_smoke, pos, Quaternion.identity);
            go.transform.localScale *= scale;
            // The clone is removed after 6 s unless the prefab carries its own timed destruction.
            if (!go.GetComponent<TimedDestruction>()) Object.Destroy(go, 6f);
        }

        /// <summary>
        /// Returns the first non-networked prefab whose lowercased name contains "smoke" and begins
        /// with "vfx" or "fx". A "puff" or "poof" match wins as soon as one is found, and the
        /// choice is logged only when no such match exists.
        /// </summary>
        private static GameObject FindSmoke()
        {
            if (!ZNetScene.instance) return null;
            GameObject firstMatch = null;
            foreach (var p in ZNetScene.instance.m_nonNetViewPrefabs)
            {
                if (p)
                {
                    string nm = p.name.ToLowerInvariant();
                    if (nm.Contains("smoke") && (nm.StartsWith("vfx") || nm.StartsWith("fx")))
                    {
                        if (nm.Contains("puff") || nm.Contains("poof")) return p;
                        if (!firstMatch) firstMatch = p;
                    }
                }
            }
            Log.Info("Effet de fumée : " + (firstMatch ? firstMatch.name : "aucun trouvé"));
            return firstMatch;
        }

        private static bool Near(Vector3 pos, float range)
        {
            var player = Player.m_localPlayer;
            // Returns false when there is no local player, so a peer without a player never draws
            // these effects.
            return player && Vector3.Distance(player.transform.position, pos) <= range;
        }
    }
}
