/*
 * Keeps a base's construction platform in step with its BaseState as a pooled object. Init places
 * it on the map and applies the team skin, SetState reacts only to the destroyed flag, and Reset
 * returns it to a hidden default. The destroyed look is one lazily created MaterialPropertyBlock
 * passed to the view. The intact look passes null instead of a block.
 */
using Elbevo.Core.ECS.Entities;
using Elbevo.Services;
using Reflex.Attributes;
using UnityEngine;
using UnityEngine.Audio;

namespace Elbevo.Game.Gameplay
{
    public class BaseManager : MonoBehaviour, IPoolObject<BaseState>
    {
        [Tooltip("Haelt das Modell der Bauplattform (Kind VisualObject).")] [SerializeField]
        private SkinPartView view;

        [Tooltip("Farbe der Bauplattform, sobald das Basis-Haus gefallen ist. Faerbt die Teamtextur ein und " +
                 "schaltet das Teamleuchten ab.")]
        [SerializeField]
        private Color destroyedColor = new(0.35f, 0.35f, 0.35f);

        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        private MaterialPropertyBlock _destroyedBlock;
        private bool _surfaceDestroyed;

        /// <summary>
        /// Also clears the cached flag and the destroyed look, so a reused instance starts intact
        /// before it is hidden again.
        /// </summary>
        public void Reset()
        {
            transform.position = Vector3.zero;
            transform.rotation = Quaternion.identity;
            transform.localScale = Vector3.one;
            _surfaceDestroyed = false;
            ApplyDestroyed(false);
            gameObject.SetActive(false);
        }

        public void Init(BaseState baseState, World world)
        {
            // The surface's _y is the map's second axis, so it becomes world z, and the height
            // sampled there becomes world y.
            var height = world.GetMapHeight(baseState._constructionSurface._x, baseState._constructionSurface._y);
            transform.position = new Vector3(
                baseState._constructionSurface._x,
                height,
                baseState._constructionSurface._y);
            // Base ids start at 1 while palettes and colors are indexed from 0, so base 1 uses
            // team index 0.
            var teamIndex = baseState._id - 1;
            view.Show(MatchData.Instance.GetPartSkin(baseState._id, LoadoutSlot.Platform),
                MatchData.Instance.GetPalette(teamIndex), MatchData.Instance.colors[teamIndex]);
            _surfaceDestroyed = baseState._constructionSurfaceDestroyed;
            ApplyDestroyed(_surfaceDestroyed);
        }

        public void SetState(BaseState baseState)
        {
            // Comparing against the cached flag skips touching the view on every state update when
            // nothing changed.
            if (baseState._constructionSurfaceDestroyed == _surfaceDestroyed)
                return;

            _surfaceDestroyed = baseState._constructionSurfaceDestroyed;
            ApplyDestroyed(_surfaceDestroyed);
        }

        private void ApplyDestroyed(bool destroyed)
        {
            if (!view)
                return;

            if (!destroyed)
            {
                view.SetPropertyBlock(null);
                return;
            }

            // The block is created once and reused for every later switch to destroyed. Setting
            // emission to black turns off the team glow.
            _destroyedBlock ??= new MaterialPropertyBlock();
            _destroyedBlock.SetColor(BaseColorId, destroyedColor);
            _destroyedBlock.SetColor(EmissionColorId, Color.black);
            view.SetPropertyBlock(_destroyedBlock);
        }
    }
}
