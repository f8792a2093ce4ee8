// Stand-in for the engine's UI (UnityEngine, UnityEngine.UI): rect transforms and images as data holders; nothing is drawn.
using System;

namespace UnityEngine.UI
{
    public partial class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public partial class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }
}

namespace UnityEngine
{
    public partial class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), offsetMin, offsetMax;
    }
}
