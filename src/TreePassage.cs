using System.Collections.Generic;
using UnityEngine;

namespace Hati
{
    /// <summary>
    /// TreePassage - ce que le loup fait des arbres sur son passage (Cfg.Trees).
    /// Smash : pendant la chasse (HatiController.Active : Hunt, Howl, Swallow, hors fausse
    /// apparition) il abat les arbres debout qu'il touche, sauf à moins de TreeSafeRadius d'une
    /// construction ou d'une zone de base ; il traverse tout le reste (les arbres pendant la Traque
    /// et les autres phases, près des bases, les troncs couchés et les souches).
    /// Ghost : il traverse tout. Off : les arbres, troncs et souches le bloquent.
    /// Le passage (collisions ignorées) se règle sur chaque pair ; seul le propriétaire du loup abat,
    /// par les dégâts de hache du jeu, qui font tomber l'arbre chez tous.
    /// </summary>
    public class TreePassage : MonoBehaviour
    {
        private const float Tick = 0.1f;
        // Au-delà de son rayon : les arbres dont le passage est réglé d'avance, et ceux qu'il touche.
        private const float Ahead = 4f, Touch = 1f;
        // Coup de hache qu'aucun arbre ne tient.
        private const float Chop = 1000f;

        private ZNetView _nview;
        private Character _character;
        private HatiController _hc;
        private float _tick;
        private readonly List<Piece> _pieces = new List<Piece>();
        private readonly HashSet<int> _felled = new HashSet<int>();

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _character = GetComponent<Character>();
            _hc = GetComponent<HatiController>();
        }

        private void Update()
        {
            _tick -= Time.deltaTime;
            if (_tick > 0f) return;
            _tick = Tick;
            if (!_character || _character.IsDead()) return;
            TreeMode mode = Cfg.Trees.Value;
            bool fells = mode == TreeMode.Smash && _hc && _hc.Active && _nview && _nview.IsValid() && _nview.IsOwner();
            Collider[] own = GetComponentsInChildren<Collider>();
            Vector3 pos = transform.position;
            float radius = _character.GetRadius();
            foreach (Collider c in Physics.OverlapSphere(pos, radius + Ahead))
            {
                TreeBase tree = c.GetComponentInParent<TreeBase>();
                if (!tree && !c.GetComponentInParent<TreeLog>() && !Stump(c)) continue;
                foreach (Collider o in own)
                {
                    Physics.IgnoreCollision(o, c, mode != TreeMode.Off);
                }
                if (tree && fells && Geo.FlatDistance(c.ClosestPoint(pos), pos) <= radius + Touch
                    && !Safe(tree.transform.position) && _felled.Add(tree.GetInstanceID()))
                {
                    Fell(tree);
                }
            }
        }

        private static bool Stump(Collider c)
        {
            Destructible d = c.GetComponentInParent<Destructible>();
            return d && d.m_destructibleType == Destructible.DestructibleType.Tree;
        }

        // À moins de TreeSafeRadius d'une construction ou d'une zone de base.
        private bool Safe(Vector3 p)
        {
            float r = Cfg.TreeSafeRadius.Value;
            if (Geo.InBase(p, r)) return true;
            _pieces.Clear();
            Piece.GetAllPiecesInRadius(p, r, _pieces);
            return _pieces.Count > 0;
        }

        private void Fell(TreeBase tree)
        {
            var hit = new HitData();
            hit.m_damage.m_chop = Chop;
            hit.m_point = tree.transform.position;
            hit.m_dir = Geo.Flat(tree.transform.position - transform.position).normalized;
            hit.SetAttacker(_character);
            tree.Damage(hit);
            Log.Info(_hc.Title + " abat un arbre (" + Utils.GetPrefabName(tree.gameObject) + ").");
            // Le tronc et la souche apparaissent contre lui : leur passage se règle dès l'image suivante.
            _tick = 0f;
        }
    }
}
