/*
 * Shows the still-empty slots of a base's current box order as translucent cubes. Create builds
 * one collider-less cube per slot. Show positions, tints and toggles them from the given
 * BaseState. A slot is drawn only when its bit is set in the order's slot mask and its entry in
 * _slots is 0; the placement slot pulses.
 */
using Elbevo.Core.ECS.Entities;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Elbevo.Game.Gameplay
{
    // Zeigt die noch offenen Plaetze einer laufenden Bauordnung als halbtransparente Kisten auf der
    // Bauplattform. Reine Anzeige; der naechste Platz pulsiert.
    public sealed class BuildOrderGhost : MonoBehaviour
    {
        private const int SlotCount = BaseState.SlotCount;
        /// <summary>
        /// Slightly below one unit, leaving a visible gap between neighbouring cubes.
        /// </summary>
        private const float CellSize = 0.94f;
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        private static readonly Color GhostColor = new(0.85f, 0.95f, 1f, 0.55f);

        private readonly Renderer[] _cells = new Renderer[SlotCount];
        private MaterialPropertyBlock _block;

        public static BuildOrderGhost Create(Transform owner)
        {
            var material = Resources.Load<Material>("Game/BuildOrderGhost");
            if (!material)
            {
                Debug.LogWarning("[BuildOrderGhost] Material Resources/Game/BuildOrderGhost fehlt.");
                return null;
            }

            var go = new GameObject("BuildOrderGhost");
            SceneManager.MoveGameObjectToScene(go, owner.gameObject.scene);
            var ghost = go.AddComponent<BuildOrderGhost>();
            ghost._block = new MaterialPropertyBlock();
            for (var i = 0; i < SlotCount; i++)
            {
                var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(cube.GetComponent<Collider>());
                cube.name = "Slot" + i;
                cube.transform.SetParent(go.transform, false);
                cube.transform.localScale = Vector3.one * CellSize;
                var r = cube.GetComponent<MeshRenderer>();
                r.sharedMaterial = material;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                cube.SetActive(false);
                ghost._cells[i] = r;
            }

            return ghost;
        }

        public void Show(World world, BaseState? shownBase)
        {
            var slotMask = 0;
            var placementSlot = -1;
            // Without a world, a base, an intact surface or a long enough slot array, the mask
            // stays 0. Every cube is then hidden, and the && in the loop never reads
            // shownBase.Value.
            if (world != null && shownBase.HasValue && !shownBase.Value._constructionSurfaceDestroyed &&
                shownBase.Value._slots != null && shownBase.Value._slots.Length >= SlotCount)
            {
                slotMask = BaseState.GetOrderSlotMask(shownBase.Value._boxOrderType);
                // A null placement slot becomes -1, which matches no index, so nothing pulses.
                placementSlot = shownBase.Value.GetPlacementSlot() ?? -1;
            }

            // Runs from 0 to 1 and back, about once every 1.6 seconds.
            var pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 4f);
            for (var i = 0; i < SlotCount; i++)
            {
                var cell = _cells[i];
                var open = (slotMask & (1 << i)) != 0 && shownBase.Value._slots[i] == 0;
                if (!open)
                {
                    if (cell.gameObject.activeSelf)
                        cell.gameObject.SetActive(false);
                    continue;
                }

                var surface = shownBase.Value._constructionSurface;
                // Slot i uses floor cell i % 4. Slots 0 to 3 sit half a unit above the surface
                // height there, and higher slots sit 1.5 units above it, one layer up.
                var offset = BaseState.GetFloorCellOffset(i % 4);
                var x = surface._x + offset.X;
                var z = surface._y + offset.Y;
                var y = world.GetMapHeight(x, z) + (i < 4 ? 0.5f : 1.5f);
                cell.transform.position = new Vector3(x, y, z);
                var color = GhostColor;
                // The placement slot's alpha swings between 0.33 and 0.55 (0.55 × 0.6 to 0.55 ×
                // 1.0). Other open slots stay at about 0.19.
                color.a *= i == placementSlot ? 0.6f + 0.4f * pulse : 0.35f;
                _block.SetColor(BaseColorId, color);
                cell.SetPropertyBlock(_block);
                if (!cell.gameObject.activeSelf)
                    cell.gameObject.SetActive(true);
            }
        }
    }
}
