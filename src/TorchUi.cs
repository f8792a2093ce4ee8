using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Hati;

// Verrou des torches côté client : tant qu'il dure, les torches du sac portent une croix rouge dans l'inventaire
// et un effet d'état en affiche la durée. Cette couche ne fait que de l'affichage ; l'échéance est tenue par FireSnuff.
internal static class TorchUi
{
    // Croix créée à la demande sur la case, masquée hors verrou.
    private const string CrossName = "Hati_TorchCross";
    /// <summary>
    /// Stays 0 until CreateStatusEffect runs; StartLock shows no effect while it is 0.
    /// </summary>
    internal static int FrozenHash; // StatusEffect cote client : aucun effet visuel, simple signal d'etat dans la liste
    private static Sprite _cross;

    internal static bool Locked => Time.time < FireSnuff.TorchLockUntil;
    internal static float Remaining => Mathf.Max(0f, FireSnuff.TorchLockUntil - Time.time);

    // L'item est-il une torche que le verrou tient a l'ecart ?
    internal static bool IsLockedItem(ItemDrop.ItemData item)
    {
        return Locked && item != null && item.m_dropPrefab && Cfg.IsLightItem(item.m_dropPrefab.name);
    }

    // Pose / prolonge le verrou. L'effet d'état client n'est qu'un signal dans la liste des effets.
    internal static void StartLock(Player p)
    {
        // Each call restarts the full lockout from now. The deadline is set even when no effect
        // can be shown.
        FireSnuff.TorchLockUntil = Time.time + Cfg.TorchLockout.Value;
        if (FrozenHash == 0 || !p)
        {
            return;
        }
        StatusEffect se = p.GetSEMan()?.AddStatusEffect(FrozenHash, true);
        if (se)
        {
            // The effect's duration is reset so its display matches the new deadline.
            se.m_ttl = Cfg.TorchLockout.Value;
        }
    }

    // Pose la croix sur la case, ou la masque.
    internal static void Mark(GameObject slot, Image icon, bool locked)
    {
        if (!slot)
        {
            return;
        }
        Transform cross = slot.transform.Find(CrossName);
        if (!locked)
        {
            // Opacity is restored only when the cross was visible, so repeated unlocked calls
            // leave the icon colour alone.
            if (cross && cross.gameObject.activeSelf)
            {
                cross.gameObject.SetActive(false);
                if (icon)
                {
                    Color c = icon.color; c.a = 1f; icon.color = c; // remet l'icône à sa vraie opacité
                }
            }
            return;
        }
        if (!cross)
        {
            cross = CreateCross(slot.transform);
        }
        if (!cross.gameObject.activeSelf)
        {
            cross.gameObject.SetActive(true);
        }
        cross.SetAsLastSibling(); // toujours au-dessus de l'icône et de la sélection
        if (icon)
        {
            Color c = icon.color; c.a = 0.45f; icon.color = c; // l'icône de la torche transparaît derrière la croix
        }
    }

    private static Transform CreateCross(Transform parent)
    {
        GameObject go = new GameObject(CrossName, typeof(RectTransform));
        RectTransform r = go.GetComponent<RectTransform>();
        r.SetParent(parent, false);
        r.anchorMin = Vector2.zero;
        r.anchorMax = Vector2.one;
        // Inset 4 pixels inside the slot on every side.
        r.offsetMin = new Vector2(4f, 4f);
        r.offsetMax = new Vector2(-4f, -4f);
        Image img = go.AddComponent<Image>();
        img.sprite = CrossSprite();
        img.raycastTarget = false; // ne gêne jamais le clic de l'icône dessous
        img.preserveAspect = true;
        return go.transform;
    }

    // Trait rouge à rebord sombre, généré une fois : lisible sur n'importe quelle icône.
    private static Sprite CrossSprite()
    {
        if (_cross)
        {
            return _cross;
        }
        const int n = 64;
        Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        Color red = new Color(0.86f, 0.10f, 0.08f, 0.95f);
        Color halo = new Color(0f, 0f, 0f, 0.85f);
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                // A single stroke along x == y: red within 4.5 px, a dark rim out to 6.5 px, and
                // nothing within 5 px of the edges.
                float d = Mathf.Abs(x - y) / 1.4142f; // distance à la diagonale
                bool inBox = x > 4 && x < n - 5 && y > 4 && y < n - 5;
                Color col = new Color(0f, 0f, 0f, 0f);
                if (inBox && d < 4.5f) col = red;
                else if (inBox && d < 6.5f) col = halo;
                tex.SetPixel(x, y, col);
            }
        }
        tex.Apply();
        _cross = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f));
        return _cross;
    }

    // StatusEffect client-only : sa seule utilité, c'est de figurer dans la liste des effets avec son icône tant que le verrou tient.
    internal static StatusEffect CreateStatusEffect()
    {
        StatusEffect se = ScriptableObject.CreateInstance<StatusEffect>();
        se.name = "SE_HatiTorchFrozen";
        se.m_name = "$hati_torchfrozen";
        se.m_tooltip = "$hati_torchfrozen_tip";
        se.m_ttl = Cfg.TorchLockout.Value;
        // If ObjectDB isn't ready or has no Torch prefab, the effect has no icon.
        GameObject torch = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Torch") : null; // icône de torche
        Sprite icon = torch ? torch.GetComponent<ItemDrop>()?.m_itemData.GetIcon() : null;
        if (icon)
        {
            se.m_icon = icon;
        }
        // Hash stable du nom de l'objet, comme l'attend SEMan
        FrozenHash = se.name.GetStableHashCode();
        return se;
    }
}
