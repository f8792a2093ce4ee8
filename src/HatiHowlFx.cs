using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace Hati
{
    /// <summary>
    /// The howl: the real sound, heard at the creature, in several layers; an inhale of
    /// particles before it; then expanding, fading spheres, a ground wave that follows the
    /// floor, a flash, a camera rumble and, close by, a screen veil.
    /// </summary>
    internal static class HatiHowlFx
    {
        /// <summary>When set, colours go through the hot palette instead of the frost one.
        /// Reset before every return.</summary>
        internal static bool FirePalette;
        /// <summary>
        /// Only the frost colours go through here. Callers pass eclipse colours directly, so those
        /// never turn hot.
        /// </summary>
        internal static Color C(Color frost) => FirePalette ? HatiLook.Hot(frost) : frost;

        private static AudioClip _howlClip;
        private static AudioMixerGroup _group;
        private static bool _searched;

        /// <summary>True when a real howl recording was found.</summary>
        internal static bool RealHowl;

        /// <summary>The draw-in before the howl.</summary>
        internal static void Windup(Vector3 pos, float scale, bool eclipse, bool fire = false)
        {
            if (!Near(pos, 220f)) return;
            // The inhale reads its colour through C inside Init, so the flag must still be set
            // until Init returns.
            FirePalette = fire;

            HatiFx.Growl(pos, eclipse ? 0.38f : 0.44f);
            GameObject inhale = new GameObject("Hati_HowlInhale");
            inhale.transform.position = pos + Vector3.up * 0.6f; // mouth height, not the feet
            inhale.AddComponent<HowlInhale>().Init(scale, eclipse);
            FirePalette = false;
        }

        /// <summary>The vocalisation: the real sound, and a cloud that grows and dies by itself.</summary>
        internal static void Blast(Vector3 pos, Vector3 head, float shockRadius, float fireRadius, bool eclipse, bool fire = false)
        {
            FirePalette = fire;
            // The finally block resets the palette even if the body throws, so later effects never
            // inherit the hot palette.
            try { BlastInner(pos, head, shockRadius, fireRadius, eclipse); }
            finally { FirePalette = false; }
        }

        private static void BlastInner(Vector3 pos, Vector3 head, float shockRadius, float fireRadius, bool eclipse)
        {
            if (!Near(pos, Mathf.Max(400f, fireRadius * 3f))) return;   // the sound carries further than the geometry

            // _searched is set even when nothing is found, so the search runs only once.
            if (!_searched) { Find(); _searched = true; }
            // A real recording is pitched higher than the fallback cry, and an eclipse howl is
            // pitched lower.
            Voice(head, RealHowl ? (eclipse ? 0.66f : 0.78f) : (eclipse ? 0.5f : 0.6f));
            // The sound reaches max(400, 3 × fire radius), but everything visual stops at 300.
            if (!Near(pos, 300f)) return;

            HowlShell shell = new GameObject("Hati_HowlShell").AddComponent<HowlShell>();
            shell.transform.position = head;
            // The tight, brighter shell reaches 1.25 × the shock radius in 0.45 s. The second,
            // fainter one reaches the fire radius in 1.5 s.
            shell.Init(shockRadius * 1.25f, 0.45f, eclipse ? new Color(0.55f, 0.08f, 0.1f, 0.28f) : C(new Color(0.72f, 0.86f, 1f, 0.24f)));

            HowlShell shell2 = new GameObject("Hati_HowlShell2").AddComponent<HowlShell>();
            shell2.transform.position = head;
            shell2.Init(fireRadius, 1.5f, eclipse ? new Color(0.35f, 0.04f, 0.06f, 0.10f) : C(new Color(0.62f, 0.78f, 1f, 0.08f)));

            GameObject wave = new GameObject("Hati_HowlWave");
            wave.transform.position = pos;
            wave.AddComponent<HowlGroundWave>().Init(shockRadius, fireRadius, eclipse);
            HatiFx.Flash(head, eclipse ? new Color(1f, 0.22f, 0.14f) : C(new Color(0.7f, 0.85f, 1f)), 70f, 1.6f);

            HowlRumble rum = new GameObject("Hati_HowlRumble").AddComponent<HowlRumble>();
            rum.transform.position = pos;
            // Peak is multiplied by the camera shake setting inside HowlRumble.
            rum.Peak = eclipse ? 0.11f : 0.08f;

            // A howl you are standing in veils the screen, stronger the closer you are.
            Player local = Player.m_localPlayer;
            if (local)
            {
                float dist = Vector3.Distance(local.transform.position, pos);
                // For example, at half of reach the veil is 0.5. The clamp keeps it at 0.25 even
                // at the edge.
                float reach = fireRadius * 1.5f;
                if (dist < reach && Cfg.HowlScreenVeil.Value)
                    HowlVignette.Show(Mathf.Clamp(1f - dist / reach, 0.25f, 1f), eclipse);
            }
        }

        /// <summary>One vocalisation: the main voice, an octave below, a low-passed rumble and two
        /// delayed echoes, all scheduled on the same clip.</summary>
        internal static void Voice(Vector3 pos, float pitch)
        {
            if (!_searched) { Find(); _searched = true; }
            if (!_howlClip) { HatiFx.HowlFallback(pos, pitch); return; }

            // Scheduling on the DSP clock 80 ms ahead starts every layer on the same sample. The
            // echoes are offset 0.45 s and 1.05 s from that point.
            double at = AudioSettings.dspTime + 0.08;
            GameObject root = new GameObject("Hati_HowlVoice");
            root.transform.position = pos;
            HowlVoiceFade fade = root.AddComponent<HowlVoiceFade>();

            // The main layers and echoes play out; the octave and the rumble fade early.
            fade.Add(Layer(root, "main_a", pitch,         1.00f, at, 70f, 450f, 0f, true),  99f);
            fade.Add(Layer(root, "main_b", pitch,         1.00f, at, 70f, 450f, 0f, false), 99f);
            // A fade time of 99 is never reached, because the root is destroyed after at most 9 s.
            fade.Add(Layer(root, "octave", pitch * 0.5f,  0.85f, at, 70f, 450f, 0f, false), 3.6f);
            fade.Add(Layer(root, "rumble", pitch * 0.38f, 0.90f, at, 60f, 380f, 520f, false), 3.2f);
            fade.Add(Layer(root, "echo_1", pitch,        0.50f, at + 0.45, 90f, 600f, 2400f, false), 99f);
            fade.Add(Layer(root, "echo_2", pitch * 0.98f, 0.30f, at + 1.05, 90f, 600f, 1500f, false), 99f);

            // For example, a 10 s clip at pitch 0.78 gives about 33.7 s, which is capped to 6, so
            // the root goes at 9 s. A pitch of zero gives infinity, which is also capped.
            float lifetime = _howlClip.length / (pitch * 0.38f);   // the slowest layer is the longest
            Object.Destroy(root, Mathf.Min(lifetime, 6f) + 3f);
        }

        /// <summary>A howl heard at range; only with a real recording.</summary>
        internal static bool DistantVoice(Vector3 pos, float pitch, float vol)
        {
            if (!_searched) { Find(); _searched = true; }
            // Returning false lets the caller choose what to do instead.
            if (!RealHowl) return false;   // no real recording: stay silent
            GameObject go = new GameObject("Hati_DistantHowl");
            go.transform.position = pos;
            Layer(go, "voice", pitch, vol, AudioSettings.dspTime + 0.02, 30f, 260f, 3000f, false);
            Object.Destroy(go, _howlClip.length / pitch + 1f);
            return true;
        }

        private static AudioSource Layer(GameObject root, string name, float pitch, float vol, double at,
                                         float near, float far, float lowpass, bool reverb)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = _howlClip;
            src.outputAudioMixerGroup = _group;
            src.pitch = pitch;
            // The clamp keeps a configured volume above 1 from pushing a layer past full.
            src.volume = Mathf.Clamp01(vol * Cfg.HowlVolume.Value);
            src.spatialBlend = 1f;
            src.spread = 90f;
            src.rolloffMode = AudioRolloffMode.Linear;
            // With linear rolloff the layer is at full volume within near and silent beyond far.
            src.minDistance = near; src.maxDistance = far;
            // Doppler is off so a moving camera does not bend the pitch. Priority 0 is the
            // highest, which keeps the voice from being culled among many sources.
            src.dopplerLevel = 0f;
            src.priority = 0;
            src.playOnAwake = false;
            if (lowpass > 0f)
            {
                AudioLowPassFilter lp = go.AddComponent<AudioLowPassFilter>();
                lp.cutoffFrequency = lowpass;
            }
            if (reverb)
            {
                AudioReverbFilter rv = go.AddComponent<AudioReverbFilter>();
                rv.reverbPreset = AudioReverbPreset.Mountains;
            }
            src.PlayScheduled(at);
            return src;
        }

        private static void Find()
        {
            ZNetScene scene = ZNetScene.instance;
            string fromWhere = null;

            // The known wolf howl prefabs first, then any howl prefab, then any loaded clip,
            // and the creature's own growl as a last resort.
            if (scene)
            {
                foreach (string name in new[] { "sfx_wolf_haul", "sfx_wolf_howl", "sfx_wolf_haul_distant" })
                    if (!_howlClip && TakeLongest(scene.GetPrefab(name))) fromWhere = name;

                // Then any haul/howl prefab, wolf-named ones first.
                if (!_howlClip)
                    foreach (bool needsWolf in new[] { true, false })
                    {
                        foreach (GameObject p in scene.m_prefabs)
                            if (p)
                            {
                                string lower = p.name.ToLowerInvariant();
                                if ((lower.Contains("howl") || lower.Contains("haul")) && (!needsWolf || lower.Contains("wolf")))
                                    if (TakeLongest(p)) fromWhere = p.name;
                            }
                        if (_howlClip) break;
                    }
            }

            // And any haul/howl clip the scene scan did not reach.
            if (!_howlClip)
                foreach (bool needsWolf in new[] { true, false })
                {
                    foreach (AudioClip c in Resources.FindObjectsOfTypeAll<AudioClip>())
                    {
                        if (!c) continue;
                        string lower = c.name.ToLowerInvariant();
                        if ((lower.Contains("howl") || lower.Contains("haul")) && (!needsWolf || lower.Contains("wolf")))
                            if (!_howlClip || c.length > _howlClip.length) { _howlClip = c; fromWhere = "son chargé"; }
                    }
                    if (_howlClip) break;
                }
            // RealHowl reflects only the scans above. A growl taken below is still played by
            // Voice, but it counts as not real.
            RealHowl = _howlClip;

            MonsterAI monster = HatiSpawner.HatiPrefab ? HatiSpawner.HatiPrefab.GetComponent<MonsterAI>() : null;
            EffectList[] lists = new[] { monster ? monster.m_idleSound : null, monster ? monster.m_alertedEffects : null };
            foreach (EffectList list in lists)
                if (list?.m_effectPrefabs != null)
                    foreach (EffectList.EffectData e in list.m_effectPrefabs)
                    {
                        if (e == null || !e.m_prefab) continue;
                        if (!RealHowl && TakeLongest(e.m_prefab)) fromWhere = "grognement du loup";
                        // The mixer group is taken from the creature's effects when no howl source
                        // supplied one, so the layers share a game mixer channel.
                        if (!_group)
                            foreach (AudioSource src in e.m_prefab.GetComponentsInChildren<AudioSource>(true))
                                if (src.outputAudioMixerGroup) { _group = src.outputAudioMixerGroup; break; }
                    }

            Log.Info(_howlClip
                ? $"Hurlement : son « {_howlClip.name} » ({_howlClip.length:0.0} s) depuis {fromWhere}, canal {(_group ? _group.name : "aucun")}."
                : "Hurlement : aucun son trouvé, repli sur l'ancien cri.");
        }

        private static bool TakeLongest(GameObject prefab)
        {
            if (!prefab) return false;
            bool found = false;
            foreach (ZSFX zsfx in prefab.GetComponentsInChildren<ZSFX>(true))
            {
                // A null clip array or null entries yield no clip instead of throwing.
                AudioClip best = zsfx.m_audioClips?.Where(c => c).OrderByDescending(c => c.length).FirstOrDefault();
                // Only a strictly longer clip replaces the current one, so ties keep the earlier
                // find.
                if (best && (!_howlClip || best.length > _howlClip.length)) { _howlClip = best; found = true; }

                AudioSource src = zsfx.GetComponent<AudioSource>();
                if (!_group && src && src.outputAudioMixerGroup) _group = src.outputAudioMixerGroup;
            }
            return found;
        }

        private static bool Near(Vector3 pos, float range)
        {
            Player p = Player.m_localPlayer;
            // Without a local player nothing counts as near, so no effect is built.
            return p && Vector3.Distance(p.transform.position, pos) <= range;
        }
    }

    /// <summary>
    /// Fades each added layer out over 1.4 seconds once its own fade time is reached.
    /// </summary>
    internal class HowlVoiceFade : MonoBehaviour
    {
        private readonly List<(AudioSource src, float fadeAt, float full)> _layers = new List<(AudioSource, float, float)>();
        private float _t;

        internal void Add(AudioSource a, float fadeAt)
        {
            if (a) _layers.Add((a, fadeAt, a.volume));   // remembered once at birth, or the ramp compounds
        }

        void Update()
        {
            _t += Time.deltaTime;
            foreach ((AudioSource src, float fadeAt, float full) in _layers)
                if (src && _t > fadeAt)
                    src.volume = full * Mathf.Clamp01(1f - (_t - fadeAt) / 1.4f);
        }
    }

    /// <summary>
    /// The inhale: motes spawned on a wide circle and pulled in toward his muzzle.
    /// </summary>
    internal class HowlInhale : MonoBehaviour
    {
        internal void Init(float scale, bool eclipse)
        {
            Material mat = HatiFx.SoftParticle;
            if (!mat) { Destroy(gameObject); return; }

            ParticleSystem ps = gameObject.AddComponent<ParticleSystem>();
            gameObject.AddComponent<NearCameraFade>();
            // The system is stopped right after being added, because its duration cannot be
            // changed while it plays.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            float radius = 16f * scale;

            ParticleSystem.MainModule m = ps.main;
            m.loop = false;
            m.duration = 0.75f;
            m.startLifetime = 0.8f;   // every particle is gone before the flash, or the blast reads as fading in
            m.startSpeed = 0f;        // nothing drifts away from the point: they arrive at it
            m.startSize = new ParticleSystem.MinMaxCurve(0.8f, 1.8f);
            m.startColor = eclipse ? new Color(0.12f, 0.06f, 0.10f, 0.55f) : HatiHowlFx.C(new Color(0.78f, 0.88f, 1f, 0.45f));
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.maxParticles = 500;

            ParticleSystem.EmissionModule e = ps.emission;
            // At 520 per second for 0.75 s, about 390 motes are emitted, under the 500 cap.
            e.rateOverTime = 520f;

            ParticleSystem.ShapeModule sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Circle;
            sh.radius = radius;
            sh.radiusThickness = 0.15f;
            sh.rotation = new Vector3(90f, 0f, 0f);   // laid flat around him

            ParticleSystem.VelocityOverLifetimeModule v = ps.velocityOverLifetime;
            v.enabled = true;
            v.space = ParticleSystemSimulationSpace.Local;   // radial is about this object's origin
            // For example, at scale 1 the radius is 16 m, giving an inward speed of about 21.3
            // m/s.
            v.radial = new ParticleSystem.MinMaxCurve(-radius / 0.75f); // whole distance covered by the exit
            // Upward too, so the motes rise as they converge.
            v.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            v.y = new ParticleSystem.MinMaxCurve(0.8f, 2.2f);
            v.z = new ParticleSystem.MinMaxCurve(0f, 0f);

            ParticleSystem.SizeOverLifetimeModule so = ps.sizeOverLifetime;
            so.enabled = true;
            so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1.2f, 1f, 0.3f));

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);

            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
            ps.Play();
            // The last motes die by 0.75 + 0.8 = 1.55 s, inside the 2 s life.
            Destroy(gameObject, 2f);
        }
    }

    /// <summary>
    /// One sphere, growing outward and fading, that destroys itself and its material.
    /// </summary>
    internal class HowlShell : MonoBehaviour
    {
        private float _radius, _time, _t;
        private Color _color;
        private Material _mat;

        internal void Init(float radius, float time, Color color)
        {
            _radius = radius;
            // The floor of 0.1 keeps the Update division finite.
            _time = Mathf.Max(0.1f, time);
            _color = color;

            // The shell is a round cloud, not a card.
            GameObject ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Removing the collider keeps the sphere from pushing or blocking anything in the
            // world.
            Destroy(ball.GetComponent<Collider>());
            ball.transform.SetParent(transform, false);

            Shader shader = Shader.Find("Sprites/Default");
            // Without the shader the shell is removed, and Update returns early because _mat is
            // null.
            if (!shader) { Destroy(gameObject); return; }
            // Queue 3100 draws the shell after the standard transparent queue at 3000.
            _mat = new Material(shader) { color = color, renderQueue = 3100 };
            MeshRenderer mr = ball.GetComponent<MeshRenderer>();
            mr.sharedMaterial = _mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;

            // The primitive is 1 m across, so the scale is the diameter. That is why the full size
            // is 2 × radius.
            transform.localScale = Vector3.one * 0.5f;
            Destroy(gameObject, _time + 0.1f);
        }

        void Update()
        {
            if (!_mat) return;
            _t += Time.deltaTime;
            float f = Mathf.Clamp01(_t / _time);
            // For example, halfway through the size is already 87.5% of full.
            float e = 1f - (1f - f) * (1f - f) * (1f - f);              // ease-out: the wall has to reach full size first

            transform.localScale = Vector3.one * Mathf.Max(0.5f, 2f * _radius * e);

            Color c = _color;
            // Alpha falls with the square of the time left, so it is at a quarter at the halfway
            // point.
            c.a = _color.a * (1f - f) * (1f - f);
            _mat.color = c;
        }

        /// <summary>
        /// The material is made per shell, so it is destroyed with the shell or it would stay in
        /// memory.
        /// </summary>
        void OnDestroy() { if (_mat) Destroy(_mat); }
    }

    /// <summary>
    /// The ground wave: rings of particles emitted at ground height as the front expands,
    /// quickly to the shock radius, then more slowly out to the fire radius.
    /// </summary>
    internal class HowlGroundWave : MonoBehaviour
    {
        private ParticleSystem _ps;
        private float _shock, _fire, _t, _lastR;

        private const float ShockTime = 0.35f;   // hard front: shock
        private const float FireTime = 1.6f;    // then the drag outward

        internal void Init(float shockRadius, float fireRadius, bool eclipse)
        {
            _shock = Mathf.Max(4f, shockRadius);
            // The shock radius is at least 4 m, and the fire radius is at least 5 m beyond it.
            _fire = Mathf.Max(_shock + 5f, fireRadius);

            Material mat = HatiFx.SoftParticle;
            if (!mat) { Destroy(gameObject); return; }

            _ps = gameObject.AddComponent<ParticleSystem>();
            gameObject.AddComponent<NearCameraFade>();
            _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule m = _ps.main;
            m.loop = false;
            m.playOnAwake = false;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.5f);
            m.startColor = eclipse ? new Color(0.16f, 0.08f, 0.10f, 0.6f) : HatiHowlFx.C(new Color(0.86f, 0.92f, 1f, 0.5f));
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.maxParticles = 3000;
            m.gravityModifier = new ParticleSystem.MinMaxCurve(-0.03f); // clears the floor, does not float off it

            ParticleSystem.EmissionModule e = _ps.emission;
            e.rateOverTime = 0f;    // bursts only: the wave is an event, not a spray

            ParticleSystem.SizeOverLifetimeModule so = _ps.sizeOverLifetime;
            so.enabled = true;
            so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.8f));

            ParticleSystem.ColorOverLifetimeModule col = _ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.5f, 0.4f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);

            _ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
            _ps.Play();

            // The last ring is emitted at 1.6 s and lives up to 1.5 s, so everything is gone by
            // 3.1 s.
            Destroy(gameObject, 3.6f);
        }

        void Update()
        {
            if (!_ps) return;
            _t += Time.deltaTime;
            // The square root front reaches half the shock radius at a quarter of ShockTime. After
            // that the front grows linearly, reaching the fire radius at 1.6 s.
            float r = _t <= ShockTime ? _shock * Mathf.Sqrt(Mathf.Clamp01(_t / ShockTime))
                                      : Mathf.Lerp(_shock, _fire, Mathf.Clamp01((_t - ShockTime) / (FireTime - ShockTime)));

            // Inside the shock radius, closely spaced rings read as one hard shell; beyond it they thin out.
            float band = r <= _shock ? 1.2f : 3f;
            // A long frame emits every ring passed rather than skipping any. The band is chosen
            // from the current radius, not from each ring's own radius.
            while (_lastR + band <= r && _lastR < _fire)
            {
                _lastR += band;
                EmitRing(_lastR, _lastR <= _shock);
            }
        }

        private void EmitRing(float r, bool inner)
        {
            float arc = inner ? 1.1f : 3.2f;             // metres of ring between bursts
            // For example, an inner ring at 10 m gets ceil(57.1) = 58 bursts. The count is kept
            // between 8 and 140.
            int count = Mathf.Clamp(Mathf.CeilToInt(Mathf.PI * 2f * r / arc), 8, 140);
            float fling = inner ? 9f : 5f;               // hard front flings, the wash settles
            // Not a fixed angle, so successive rings do not line up.
            float phase = Random.value * Mathf.PI * 2f;
            Vector3 origin = transform.position;
            ZoneSystem zs = ZoneSystem.instance;

            for (int i = 0; i < count; i++)
            {
                float ang = phase + i * Mathf.PI * 2f / count;
                Vector3 dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                Vector3 pt = origin + dir * r;
                // The 0.3 m lift keeps the bursts off the terrain surface.
                pt.y = (zs ? zs.GetGroundHeight(pt) : origin.y) + 0.3f;

                ParticleSystem.EmitParams p = new ParticleSystem.EmitParams
                {
                    position = pt,
                    velocity = dir * fling * Random.Range(0.7f, 1.2f) + Vector3.up * Random.Range(1.5f, 4f),
                    startSize = inner ? Random.Range(1.2f, 2.4f) : Random.Range(1.8f, 3.6f),
                    applyShapeToPosition = false,
                };
                _ps.Emit(p, 1);
            }
        }
    }

    /// <summary>
    /// The felt sound: the game's own camera shake, ramped in, held and faded out,
    /// scaled by the camera shake setting.
    /// </summary>
    internal class HowlRumble : MonoBehaviour
    {
        /// <summary>Lifetime of the rumble in seconds.</summary>
        private const float Life = 2.8f;
        private float _t;

        internal float Peak = 0.08f;

        void Update()
        {
            _t += Time.deltaTime;
            if (_t > Life) { Destroy(gameObject); return; }

            float setting = Cfg.CameraShake.Value;
            // A setting of zero or less skips the shake, but the object is still destroyed on time
            // because that check comes first.
            if (setting <= 0f || !GameCamera.instance) return;

            // The shake ramps up over 0.12 s, holds until 1.1 s, then falls linearly to zero at
            // 2.8 s.
            float env = _t < 0.12f ? _t / 0.12f : (_t < 1.1f ? 1f : 1f - (_t - 1.1f) / (Life - 1.1f));
            GameCamera.instance.AddShake(transform.position, 90f, Peak * setting * env, true);
        }
    }
}
