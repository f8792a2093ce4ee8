using UnityEngine;

namespace Hati
{
    /// <summary>
    /// Une brume basse autour du joueur local pendant la chasse et l'éclipse, dehors seulement.
    /// Elle monte et retombe en 3 s, comme la voûte de l'éclipse.
    /// </summary>
    public class HatiMist : MonoBehaviour
    {
        private const float Radius = 18f;
        private const float Rate = 14f; // nappes par seconde, brume pleine

        private GameObject _mist;
        private ParticleSystem _ps;
        private float _fade;

        private void LateUpdate()
        {
            Player player = Player.m_localPlayer;
            bool want = Cfg.FieldMist.Value && FxDebug.Mist
                        && (HatiSky.BloodActive || HatiSky.EclipseActive)
                        && player && !player.InInterior();
            // Une montée ou une retombée complète prend 3 s.
            _fade = Mathf.MoveTowards(_fade, want ? 1f : 0f, Time.deltaTime / 3f);

            if (_fade <= 0f)
            {
                if (_mist && _mist.activeSelf)
                {
                    _mist.SetActive(false);
                }
                return;
            }
            if (!Ensure())
            {
                return;
            }
            if (!_mist.activeSelf)
            {
                _mist.SetActive(true);
            }
            // Le lanceur suit le joueur ; les nappes restent où elles sont nées.
            if (player)
            {
                _mist.transform.position = player.transform.position + Vector3.up * 0.4f;
            }

            // La teinte ne change pas, seul l'alpha porte le fondu. NearCameraFade recalcule chaque
            // nappe depuis cette couleur de départ, donc les nappes déjà nées s'effacent aussi.
            Color c = HatiSky.EclipseActive ? new Color(0.07f, 0.03f, 0.04f, 0.32f) : new Color(0.30f, 0.12f, 0.12f, 0.22f);
            c.a *= _fade;
            ParticleSystem.MainModule m = _ps.main;
            m.startColor = c;
            ParticleSystem.EmissionModule e = _ps.emission;
            e.rateOverTime = Rate * _fade;
        }

        private bool Ensure()
        {
            if (_ps)
            {
                return true;
            }
            Material mat = HatiFx.SoftParticle;
            if (!mat)
            {
                return false;
            }
            _mist = new GameObject("Hati_HuntMist");
            _mist.transform.SetParent(transform, false);
            _ps = _mist.AddComponent<ParticleSystem>();
            // Près de la caméra, une nappe ne couvre pas l'écran.
            _mist.AddComponent<NearCameraFade>().Clear = 3f;
            _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule m = _ps.main;
            m.loop = true;
            m.duration = 5f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(6f, 10f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.3f);
            m.startSize = new ParticleSystem.MinMaxCurve(4f, 8f);
            m.simulationSpace = ParticleSystemSimulationSpace.World; // les nappes ne suivent pas le joueur
            m.maxParticles = 200;
            m.gravityModifier = new ParticleSystem.MinMaxCurve(-0.005f); // reste au ras du sol

            // Un disque à plat autour du joueur.
            ParticleSystem.ShapeModule sh = _ps.shape;
            sh.shapeType = ParticleSystemShapeType.Circle;
            sh.radius = Radius;
            sh.rotation = new Vector3(90f, 0f, 0f);

            // Chaque nappe apparaît et disparaît doucement.
            ParticleSystem.ColorOverLifetimeModule col = _ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);

            _ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
            _ps.Play();
            return true;
        }
    }
}
