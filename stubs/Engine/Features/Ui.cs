// Stand-in for the engine's UI canvas (UnityEngine.Canvas, RenderMode): the root that holds a
// screen's UI images, with its render mode and drawing order held as set; nothing is drawn.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder;
    }
}
