using UnityEngine;
using UnityEngine.UI;

namespace Hati
{
    /// <summary>
    /// Le voile du hurlement : un cadre rouge sombre au bord de l'écran, d'autant plus fort qu'on est
    /// près. Il tombe d'un coup avec le cri, tient un instant puis s'efface seul. Dans l'éclipse, il
    /// tire vers le noir et tient un peu plus longtemps.
    /// </summary>
    internal class HowlVignette : MonoBehaviour
    {
        /// <summary>Le voile reste plein jusque-là (s), puis s'efface jusqu'à la fin de sa vie.</summary>
        private const float Hold = 0.4f;

        private static HowlVignette _veil;
        private static Sprite _edge;

        private Image _image;
        private Color _color;
        private float _life, _t;

        /// <summary>strength de 0 à 1 : la part de l'opacité pleine du voile.</summary>
        internal static void Show(float strength, bool eclipse)
        {
            if (!_veil)
            {
                GameObject root = new GameObject("Hati_HowlVeil");
                Canvas canvas = root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 50; // au-dessus du HUD du jeu
                _veil = root.AddComponent<HowlVignette>();
                _veil._image = MakeImage(root.transform);
            }
            _veil.gameObject.SetActive(true);
            _veil.Begin(Mathf.Clamp01(strength), eclipse);
        }

        // Un nouveau cri repart de zéro, à sa propre force.
        private void Begin(float strength, bool eclipse)
        {
            // Le voile dure à peu près le grondement du cri (2,8 s) ; l'éclipse le fait durer.
            _life = eclipse ? 3.2f : 2.4f;
            _color = eclipse ? new Color(0.16f, 0f, 0.02f, 0.95f) : new Color(0.32f, 0.02f, 0.03f, 0.85f);
            _color.a *= strength;
            _t = 0f;
            _image.color = _color;
        }

        private void Update()
        {
            _t += Time.deltaTime;
            if (_t >= _life)
            {
                Color clear = _color; clear.a = 0f;
                _image.color = clear;
                gameObject.SetActive(false);
                return;
            }
            // Après le plein, l'opacité tombe avec le carré du temps restant : le bord s'efface en douceur.
            float k = _t < Hold ? 1f : 1f - (_t - Hold) / (_life - Hold);
            Color c = _color;
            c.a = _color.a * k * k;
            _image.color = c;
        }

        private static Image MakeImage(Transform parent)
        {
            GameObject go = new GameObject("Hati_HowlVeilImage", typeof(RectTransform));
            RectTransform r = go.GetComponent<RectTransform>();
            r.SetParent(parent, false);
            // Tout l'écran : le dégradé de la texture garde le centre dégagé.
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = Vector2.zero;
            r.offsetMax = Vector2.zero;
            Image img = go.AddComponent<Image>();
            img.sprite = EdgeSprite();
            img.raycastTarget = false; // ne prend jamais un clic au joueur
            return img;
        }

        // Blanc au bord, transparent au centre : la couleur de l'image le teinte. Généré une fois.
        private static Sprite EdgeSprite()
        {
            if (_edge)
            {
                return _edge;
            }
            const int n = 128;
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // Distance au centre, 1 au milieu des bords, 1,41 aux coins. Rien sous 0,5 ; plein
                    // dès 1,05, donc sur les bords et aux coins.
                    float u = (x + 0.5f) / n * 2f - 1f, v = (y + 0.5f) / n * 2f - 1f;
                    float a = Mathf.Clamp01((Mathf.Sqrt(u * u + v * v) - 0.5f) / 0.55f);
                    a = a * a * (3f - 2f * a);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            tex.Apply();
            _edge = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f));
            return _edge;
        }
    }
}
