using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Elbevo.Core;
using Elbevo.Game;
using Elbevo.Game.Gameplay;
using Elbevo.Game.Gameplay.Hellmet;
using Elbevo.Services;
using Elbevo.Services.Models;
using Elbevo.Services.Interfaces;
using Elbevo.UI.Preview;
using Elbevo.UI.Screens.Components;
using Reflex.Extensions;
using Reflex.Injectors;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Button = UnityEngine.UIElements.Button;
using Label = UnityEngine.UIElements.Label;

namespace Elbevo.UI.Screens
{
    public partial class ScreenManager : MonoBehaviour
    {
        /// <summary>
        /// Loadout preview color palette. Each swatch selects one of the
        /// configured colors; the choice is remembered between sessions.
        /// </summary>
        public void SetLoadoutPreviewColors(Color[] colors)
        {
            _loadoutPreviewColors = colors ?? System.Array.Empty<Color>();
            BuildLoadoutColorSwatches();
            // The saved index is clamped to the palette, so an index saved under a longer palette
            // lands on the last colour (saved 5 with 3 colours gives 2), and that clamped value is
            // written back by the selection. With no colours nothing is selected and the saved
            // value is left as it is.
            if (_loadoutPreviewColors.Length > 0)
                SelectLoadoutPreviewColor(Mathf.Clamp(
                    PlayerPrefs.GetInt(PreviewColorPrefsKey, 0), 0,
                    _loadoutPreviewColors.Length - 1));
        }

        private void BuildLoadoutColorSwatches()
        {
            // Without a swatch container nothing is rebuilt, and the old button list is kept.
            if (_loadoutColorSwatches == null) return;
            _loadoutColorSwatches.Clear();
            _loadoutColorButtons.Clear();
            // No configured colors: collapse the whole bar.
            if (_loadoutColorBar != null)
                _loadoutColorBar.style.display = _loadoutPreviewColors.Length > 0
                    ? DisplayStyle.Flex
                    : DisplayStyle.None;
            for (var i = 0; i < _loadoutPreviewColors.Length; i++)
            {
                // Copy of the loop variable: a lambda capturing i would see its final value, so
                // every swatch would select index Length.
                var index = i;
                var swatch = new Button(() => SelectLoadoutPreviewColor(index));
                swatch.AddToClassList("loadout-color");
                swatch.style.backgroundColor = _loadoutPreviewColors[i];
                _loadoutColorSwatches.Add(swatch);
                _loadoutColorButtons.Add(swatch);
            }
            // Reapplies the active class to the new buttons for the current index.
            RefreshLoadoutColorSwatches();
        }

        private void SelectLoadoutPreviewColor(int index)
        {
            // Not range-checked here; callers pass an index within the palette.
            _loadoutPreviewColorIndex = index;
            PlayerPrefs.SetInt(PreviewColorPrefsKey, index);
            RefreshLoadoutColorSwatches();
            onLoadoutColorPreview?.Invoke(index);
        }

        private void RefreshLoadoutColorSwatches()
        {
            for (var i = 0; i < _loadoutColorButtons.Count; i++)
                SetClass(_loadoutColorButtons[i], "loadout-color--active",
                    i == _loadoutPreviewColorIndex);
        }

        private void Update()
        {
            UpdateLoadoutShortcuts();
            UpdateStatsShortcuts();
            UpdateHelpShortcuts();
            UpdateLobbyShortcuts();
            UpdateShopShortcuts();
        }

        private static void ApplyKeyIcon(Label label, string id)
        {
            if (label == null) return;
            label.AddToClassList("loadout-key--icon");
            Components.InputPrompts.ApplyIcon(label, id);
        }

        private static void SetClass(VisualElement element, string className, bool value)
        {
            if (element == null) return;
            if (value) element.AddToClassList(className);
            else element.RemoveFromClassList(className);
        }

        // The one place that turns a skin id into words: "skin.<id>.name" when
        // the language has it, the raw id otherwise.
        private static string SkinDisplayName(string skinId)
        {
            if (string.IsNullOrEmpty(skinId)) return string.Empty;
            // Lowered with the invariant culture, so the key does not depend on the player's
            // system locale.
            var key = $"skin.{skinId.ToLowerInvariant()}.name";
            return Services.Localization.Has(key) ? Services.Localization.Get(key) : skinId;
        }

        // Enum name -> lowercase Localization key.
        private static string RarityKey(SkinRarity rarity) =>
            "rarity." + rarity.ToString().ToLowerInvariant();

        /// <summary>
        /// Without a skin provider every card is styled as common.
        /// </summary>
        private string RarityClass(string skinId) =>
            "rarity--" + (_skinProvider?.GetRarity(skinId) ?? SkinRarity.Common).ToString().ToLowerInvariant();

        // One small label per looks category the skin ships - a helmet,
        // platform, house combo shows all three.
        private void AddShopCategoryBadges(VisualElement card, string skinId)
        {
            if (_skinProvider == null) return;
            // Badges ignore the pointer so clicks reach the card beneath.
            var badges = new VisualElement { pickingMode = PickingMode.Ignore };

            void Badge(string key)
            {
                var badge = new Label(Services.Localization.Get(key)) { pickingMode = PickingMode.Ignore };
                badge.AddToClassList("shop-card__badge");
                badges.Add(badge);
            }

            badges.AddToClassList("shop-card__badges");
            if (_skinProvider.HasPart(skinId, LoadoutSlot.Helmet))
                Badge("loadout.group.character");
            if (_skinProvider.HasPart(skinId, LoadoutSlot.Platform))
                Badge("loadout.category.platform");
            if (_skinProvider.HasPart(skinId, LoadoutSlot.House))
                Badge("loadout.category.house");
            // Skins that match no category get no badge container at all.
            if (badges.childCount > 0) card.Add(badges);
        }

        // A character part is the whole character wearing that part; helmet and
        // face stills are centered on the part itself. Other slots frame the part
        // alone.
        private RenderTexture GetLoadoutStill(LoadoutSlot slot, string skinId)
        {
            if (slot.IsCharacterPart())
            {
                // Other character parts pass no framing step and keep the rig's default view.
                System.Action<SkinPreviewRig> frame = slot == LoadoutSlot.Helmet || slot == LoadoutSlot.Face
                    ? rig => CenterOnPart(rig, slot)
                    : null;
                return GetPreviewStill($"loadout/{slot}/{skinId}", LoadoutPreviewSize,
                    (position, size) => CreatePreviewRig(
                        BuildLoadoutPreviewSkin(slot, skinId), slot, size, position),
                    frame);
            }
            // Everything else: the part itself.
            return GetPreviewStill($"loadout/{slot}/{skinId}", LoadoutPreviewSize,
                (position, size) => CreatePartPreviewRig(slot, skinId, size, position),
                FramePart);
        }

        // Helmet skins (or no provider) show the full character; other skins
        // show only the part they sell.
        private RenderTexture GetShopStill(string skinId)
        {
            if (_skinProvider == null || _skinProvider.HasPart(skinId, LoadoutSlot.Helmet))
                return GetPreviewStill($"shop/character/{skinId}", ShopPreviewSize,
                    (position, size) => CreatePreviewRig(
                        Services.Models.GameApi.SkinDataDto.Uniform(skinId), null, size, position));

            // Any skin without a helmet or platform part is shown as a house.
            var slot = _skinProvider.HasPart(skinId, LoadoutSlot.Platform)
                ? LoadoutSlot.Platform
                : LoadoutSlot.House;
            // A land card shows the platform, a house card shows the house.
            return GetPreviewStill($"shop/{slot}/{skinId}", ShopPreviewSize,
                (position, size) => CreatePartPreviewRig(slot, skinId, size, position),
                FramePart);
        }

        private RenderTexture GetPreviewStill(
            string key, Vector2Int size, System.Func<Vector3, Vector2Int, SkinPreviewRig> build,
            System.Action<SkinPreviewRig> frame = null)
        {
            // One render per key: repeats reuse the cached texture, so
            // redundant card binds cost nothing.
            if (_previewStills.TryGetValue(key, out var cached) && cached) return cached;

            // Rigs only live until their still is captured, so positions cycle
            // through a fixed number of slots.
            var position = new Vector3(
                ((_stillSerial++) % StillSlots + 1) * PreviewSpacing, PreviewSpacing, 0f);
            var rig = build(position, size);
            // A failed build caches nothing, so the next request for this key tries again; the
            // serial is still consumed.
            if (!rig) return null;

            var previewSize = Supersampled(size);
            var still = new RenderTexture(previewSize.x, previewSize.y, 0, RenderTextureFormat.ARGB32)
            {
                name = $"Still {key}"
            };
            still.Create();
            // Cleared, never uninitialized: any card bound before the capture
            // runs shows a clear image instead of memory noise.
            var previous = RenderTexture.active;
            RenderTexture.active = still;
            GL.Clear(true, true, Color.clear);
            RenderTexture.active = previous;

            // Cached before the capture runs, so binds that arrive during the capture get this
            // same texture rather than starting a second rig.
            _previewStills[key] = still;
            // Tracked so ReleasePreviewStills can destroy rigs whose capture has not finished yet.
            _pendingStillRigs.Add(rig);
            StartCoroutine(CaptureStill(rig, still, frame));
            return still;
        }

        private IEnumerator CaptureStill(SkinPreviewRig rig, RenderTexture still,
            System.Action<SkinPreviewRig> frame)
        {
            // Two frames: content objects activate a couple of frames late.
            for (var skip = 0; skip < 2; skip++) yield return null;
            // The rig can be destroyed by ReleasePreviewStills while this coroutine waits, so
            // every step checks it again.
            if (rig && frame != null) frame(rig);
            // One more frame so the camera renders the rig after framing has moved it.
            yield return null;
            // End of frame: by then the rig's camera has rendered this frame into its texture.
            yield return new WaitForEndOfFrame();
            // The still may have been released in the meantime; the blit then has nowhere to go.
            if (rig && still) Graphics.Blit(rig.RenderTexture, still);
            // Removed even when the rig is already gone, so the pending set never keeps dead
            // entries.
            _pendingStillRigs.Remove(rig);
            if (rig) Destroy(rig.gameObject);
        }

        /// <summary>
        /// Drops every still when the preview look changes, destroying any rig
        /// still waiting for its capture.
        /// </summary>
        private void ReleasePreviewStills()
        {
            // Capture coroutines keep running after this; they find their rig and still destroyed
            // and skip the blit.
            foreach (var rig in _pendingStillRigs)
                if (rig) Destroy(rig.gameObject);
            _pendingStillRigs.Clear();

            foreach (var still in _previewStills.Values)
            {
                if (!still) continue;
                // Release frees the GPU memory; Destroy then removes the texture object itself.
                still.Release();
                Destroy(still);
            }
            _previewStills.Clear();
        }

        /// <summary>
        /// A preview bench for a single loadout part, rendered through the same
        /// SkinPartView the in-world part uses.
        /// </summary>
        private SkinPreviewRig CreatePartPreviewRig(
            LoadoutSlot slot, string skinId, Vector2Int previewSize, Vector3 localPosition)
        {
            // No card prefab, no hellmet prefab or no skins means no preview at all.
            if (!previewCardPrefab || !hellmetPreviewPrefab || _skinProvider == null) return null;

            var instance = Instantiate(previewCardPrefab, previewSpawnRoot);
            var rigSize = Supersampled(previewSize);
            // The rig renders at the supersampled size, the same size as the still it is copied
            // into.
            instance.EnsureTexture(rigSize.x, rigSize.y);
            instance.transform.localPosition = localPosition;
            instance.transform.localRotation = Quaternion.identity;

            // SkinPartView owns the shader selection - the exact path the
            // in-world player part takes.
            var holder = new GameObject($"{slot} Preview ({skinId})");
            var view = holder.AddComponent<SkinPartView>();
            view.Configure(slot, hellmetPreviewPrefab.SourceMaterial, _skinProvider);
            view.Show(skinId);

            if (slot == LoadoutSlot.Platform)
            {
                // A hellmet sits on top of the platform. Parented under the
                // platform so it frames as one object with it, resting on the
                // platform's top edge.
                var padHellmet = Instantiate(hellmetPreviewPrefab, holder.transform, false);
                // An ornament, not the skin being edited: its own wearer outlines
                // must not trace the platform behind it.
                padHellmet.OcclusionOutlineEnabled = false;
                // Instantiate does not inject, so the copy gets its dependencies from the
                // container here.
                GameObjectInjector.InjectRecursive(padHellmet.gameObject, _container);
                const string padSkin = HellmetController.DefaultSkin;
                padHellmet.ApplySkin(padSkin, padSkin, padSkin, padSkin);
                // Placed at the top of the platform's bounds as measured before the platform is
                // rotated and fitted.
                padHellmet.transform.localPosition =
                    new Vector3(0f, view.GetBounds().max.y, 0f);
                // Faces the camera (which looks down -Z).
                padHellmet.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            }

            instance.SetTarget(holder);
            // Faces the camera (which looks down -Z).
            holder.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

            // Fitted after the rotation and with the platform's hellmet in place, so both count
            // toward the measured bounds.
            FitIntoPreview(holder.transform, view);

            // A part never tilts its own preview.
            instance.FocusOn(null);
            return instance;
        }

        // Centers the rig on the part's posed mesh. A face is centered between
        // its bottom and the lower edge of the helmet.
        private static void CenterOnPart(SkinPreviewRig rig, LoadoutSlot slot)
        {
            var hellmet = rig.GetComponentInChildren<HellmetController>();
            var skinnedRenderer = hellmet ? hellmet.RendererFor(slot) : null;
            // Without a renderer or mesh for the slot, the rig keeps its default framing.
            if (skinnedRenderer == null || !skinnedRenderer.sharedMesh) return;

            var bounds = PosedBounds(skinnedRenderer);

            if (slot == LoadoutSlot.Face)
            {
                var helmet = hellmet.RendererFor(LoadoutSlot.Helmet);
                // The helmet's lower edge is clamped into the face's own span. A face from 0 to 1
                // with a helmet edge at 0.6 is centered at 0.3; without a helmet the face's full
                // height is used.
                var midline = helmet && helmet.sharedMesh
                    ? Mathf.Clamp(PosedBounds(helmet).min.y, bounds.min.y, bounds.max.y)
                    : bounds.max.y;
                bounds.center = new Vector3(bounds.center.x, (bounds.min.y + midline) * 0.5f, bounds.center.z);
            }

            rig.CenterOn(bounds);
        }

        // Posed rather than bind-pose: the baked mesh placed with the renderer's
        // position and rotation.
        private static Bounds PosedBounds(SkinnedMeshRenderer skinnedRenderer)
        {
            var mesh = new Mesh();
            try
            {
                skinnedRenderer.BakeMesh(mesh);
                var vertices = mesh.vertices;
                // An empty baked mesh falls back to the renderer's own bounds.
                if (vertices.Length == 0) return skinnedRenderer.bounds;

                // Unit scale: only the renderer's position and rotation are applied to the baked
                // vertices.
                var toWorld = Matrix4x4.TRS(
                    skinnedRenderer.transform.position,
                    skinnedRenderer.transform.rotation,
                    Vector3.one);

                // Seeded with the first vertex, not a default Bounds, which would always include
                // the origin.
                var bounds = new Bounds(toWorld.MultiplyPoint3x4(vertices[0]), Vector3.zero);
                for (var i = 1; i < vertices.Length; i++)
                    bounds.Encapsulate(toWorld.MultiplyPoint3x4(vertices[i]));
                return bounds;
            }
            finally
            {
                // Destroy, not DestroyImmediate: this runs inside the preview's
                // capture coroutine.
                Destroy(mesh);
            }
        }

        private static void FramePart(SkinPreviewRig rig)
        {
            var view = rig.GetComponentInChildren<SkinPartView>();
            var previewCamera = rig.GetComponentInChildren<Camera>();
            if (!view || !previewCamera) return;

            // Scaling about the current bounds center and re-centering the
            // camera after every step keeps the parts together at any scale.
            var holder = view.transform;
            var pivot = BoundsOf(holder).center;
            bool Fits(float scale)
            {
                // Scale is set absolutely, and the position is scaled about the fixed pivot by the
                // ratio to the previous scale, so repeated trials do not drift.
                var factor = scale / holder.localScale.x;
                holder.localScale = Vector3.one * scale;
                holder.position = pivot + (holder.position - pivot) * factor;
                var measured = BoundsOf(holder);
                rig.CenterOn(measured);
                return rig.ViewportExtent(measured) <= PartPreviewFill
                    && MaxDepth(previewCamera, measured) <= PartPreviewMaxDepth;
            }

            var startScale = holder.localScale.x;
            // A zero or negative scale would divide by zero in Fits.
            if (startScale <= 0f) return;

            // Geometric bisection: depth along the camera axis and the
            // viewport extent both grow with scale, so "fits" is monotone and
            // the largest fitting scale is the fixed point.
            var low = startScale * 0.05f;
            // The search range is 0.05x to 4x the current scale. Fourteen geometric halvings
            // shrink the ratio from 80 to about 1.0003.
            var high = startScale * 4f;
            for (var step = 0; step < 14; step++)
            {
                var middle = Mathf.Sqrt(low * high);
                // low only ever holds a scale that fitted, or the 0.05x floor if none did.
                if (Fits(middle)) low = middle;
                else high = middle;
            }

            // The last trial may have left the holder at a failing scale, so the best fitting one
            // is applied again.
            Fits(low);
        }

        // Depth of the part's farthest bounds corner along the camera axis.
        private static float MaxDepth(Camera previewCamera, Bounds bounds)
        {
            var camera = previewCamera.transform;
            // Starting at zero means corners behind the camera never give a negative depth.
            var depth = 0f;
            for (var i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick min or max on x, y and z, covering all eight corners.
                var corner = new Vector3(
                    (i & 1) == 0 ? bounds.min.x : bounds.max.x,
                    (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                    (i & 4) == 0 ? bounds.min.z : bounds.max.z);
                depth = Mathf.Max(depth, Vector3.Dot(corner - camera.position, camera.forward));
            }
            return depth;
        }

        private static void FitIntoPreview(Transform holder, SkinPartView view)
        {
            // Measured from the renderers' bounds.
            var settled = BoundsOf(holder);
            // A part with no height (or no renderers) is left unscaled and unmoved.
            if (settled.size.y <= 0f) return;
            // The part's full height and footprint fit the tile.
            var fit = Mathf.Min(
                PartPreviewHeight / settled.size.y,
                PartPreviewWidth / Mathf.Max(settled.size.x, settled.size.z, 0.01f));
            // The scale is set outright, so this assumes the holder starts at unit scale, as a new
            // holder does.
            holder.localScale = Vector3.one * fit;

            // Re-measured after scaling, then the bottom center is moved onto
            // the parent's origin.
            settled = BoundsOf(holder);
            var parent = holder.parent;
            var parentPosition = parent ? parent.position : Vector3.zero;

            // World-space shift: the bottom center lands on the parent's position, or on the world
            // origin without a parent.
            holder.position += new Vector3(
                parentPosition.x - settled.center.x,
                parentPosition.y - settled.min.y,
                parentPosition.z - settled.center.z);
        }

        private static Bounds BoundsOf(Transform root)
        {
            var renderers = root.GetComponentsInChildren<Renderer>();
            // With no renderers this gives a zero-size box at the root, which FitIntoPreview
            // treats as nothing to fit.
            if (renderers.Length == 0) return new Bounds(root.position, Vector3.zero);
            var bounds = renderers[0].bounds;
            foreach (var item in renderers.Skip(1)) bounds.Encapsulate(item.bounds);
            return bounds;
        }

        /// <summary>
        /// The group strip's Music tab: every unlocked track as a card.
        /// </summary>
        private void OnMusicGroupClicked() => OpenLoadoutGroup(LoadoutGroup.Music);

        private void OpenMusicGroup()
        {
            SetClass(_loadoutGroupCharacterButton, "loadout-group--active", false);
            SetClass(_loadoutGroupBaseButton, "loadout-group--active", false);
            SetClass(_loadoutGroupMusicButton, "loadout-group--active", true);
            foreach (var (_, chip) in _loadoutChips)
                chip.style.display = DisplayStyle.None;
            _loadoutItemsGrid.AddToClassList("music-rows");
            RebuildMusicGrid();
        }

        private void RebuildMusicGrid(MusicTrack focusTrack = null)
        {
            _loadoutItemsGrid.Clear();
            // The card-to-track map is not cleared here; old cards leave it once they have no
            // panel.
            _loadoutCards.Clear();
            _musicCards.Clear();

            var tracks = MusicLibrary.Unlocked();
            if (tracks.Count == 0)
            {
                var empty = new Label(Services.Localization.Get("loadout.empty"));
                empty.AddToClassList("loadout-empty");
                _loadoutItemsGrid.Add(empty);
                ShowMusicDetail(null);
                // With no cards, focus goes to the Music tab button.
                FocusDeferred(_loadoutGroupMusicButton);
                return;
            }

            // Focus goes to the requested track, else the previewing track,
            // else the first card.
            if (focusTrack == null)
                focusTrack = _audioManager?.PreviewTrack;

            Button focused = null;
            foreach (var track in tracks)
            {
                var card = CreateMusicCard(track, track.Title, MusicRowSubtitle(track.Composer, track));
                card.userData = track;
                card.clicked += () => ToggleMusicPreview(track);
                // Focus and pointer only show the track's details.
                card.RegisterCallback<FocusInEvent>(_ => ShowMusicDetail(track));
                card.RegisterCallback<PointerEnterEvent>(_ => ShowMusicDetail(track));
                // When the pointer leaves, the detail falls back to the focused card's track, then
                // to the playing track.
                card.RegisterCallback<PointerLeaveEvent>(_ =>
                    ShowMusicDetail(FocusedMusicTrack() ?? _audioManager?.PreviewTrack));
                _loadoutItemsGrid.Add(card);
                _musicCards.Add(card);
                if (track == focusTrack) focused = card;
            }
            RefreshMusicCards();
            ShowMusicDetail(focusTrack);
            // tracks is not empty here, so there is always a first card.
            FocusDeferred(focused ?? _musicCards[0]);
        }

        // "Composer  ·  128 BPM"; a song without a known tempo shows only the
        // composer, and an unnamed one only the tempo.
        private static string MusicRowSubtitle(string who, MusicTrack track)
        {
            // Mathf.RoundToInt rounds halves to even: 127.5 BPM shows 128, 128.5 also shows 128.
            var tempo = track && track.HasBeat
                ? Mathf.RoundToInt(track.Bpm) + " BPM"
                : string.Empty;
            if (string.IsNullOrWhiteSpace(who)) return tempo;
            return tempo.Length == 0 ? who : who + "  ·  " + tempo;
        }

        // The track card: the cover art with a level meter and the tempo, the
        // title and the composer underneath.
        private UnityEngine.UIElements.Button CreateMusicCard(MusicTrack track, string title, string subtitle)
        {
            var card = new Button();
            card.AddToClassList("loadout-item-card");
            card.AddToClassList("music-card");
            card.AddToClassList("rarity--" + (track ? track.Rarity : SkinRarity.Common)
                .ToString().ToLowerInvariant());

            var art = new VisualElement { pickingMode = PickingMode.Ignore };
            art.AddToClassList("music-card__art");
            if (track && track.Cover != null)
            {
                art.AddToClassList("music-card__art--cover");
                art.style.backgroundImage = new StyleBackground(track.Cover);
            }
            var bars = new VisualElement { pickingMode = PickingMode.Ignore };
            bars.AddToClassList("music-card__bars");
            foreach (var rest in MusicBarRest)
            {
                var bar = new VisualElement { pickingMode = PickingMode.Ignore };
                bar.AddToClassList("music-card__bar");
                // Each entry of MusicBarRest is one bar and its resting height in percent.
                bar.style.height = Length.Percent(rest);
                bars.Add(bar);
            }
            art.Add(bars);
            var tempo = new Label(track && track.HasBeat
                ? Mathf.RoundToInt(track.Bpm) + " BPM"
                : string.Empty) { pickingMode = PickingMode.Ignore };
            tempo.AddToClassList("music-card__bpm");
            art.Add(tempo);

            var name = new Label(title ?? string.Empty) { pickingMode = PickingMode.Ignore };
            name.AddToClassList("loadout-item-card__name");
            var composer = new Label(subtitle ?? string.Empty) { pickingMode = PickingMode.Ignore };
            composer.AddToClassList("music-card__composer");

            card.Add(art);
            card.Add(name);
            card.Add(composer);
            // Only cards with a track are registered, so a card without one is never restyled or
            // animated.
            if (track) _musicCardTracks[card] = track;
            return card;
        }

        // One track's preview at a time; asking for the track already playing
        // stops it.
        private void ToggleMusicPreview(MusicTrack track, bool fromHighlight = false)
        {
            if (_audioManager == null) return;
            // Asking for the track already playing stops it. Without fromHighlight, null leaves
            // the start point to the audio manager.
            if (_audioManager.PreviewTrack == track) _audioManager.StopPreview();
            else _audioManager.StartPreview(track,
                fromHighlight ? (float?)track.HighlightStart : null);
            RefreshMusicCards();
            ShowMusicDetail(track);
        }

        private void StopMusicPreview()
        {
            _audioManager?.StopPreview();
            // Pauses and resets right away instead of waiting for the next card refresh.
            _musicBarsAnimation?.Pause();
            ResetMusicBars();
        }

        // Restyles every track card for the current preview: the playing card
        // gets the playing class and the bouncing bars, the rest rest.
        private void RefreshMusicCards()
        {
            // Pruned first so detached cards are neither restyled nor animated.
            PruneMusicCards();
            var previewTrack = _audioManager?.PreviewTrack;
            foreach (var (card, track) in _musicCardTracks)
            {
                // A null preview track marks no card as playing, even a card whose track is also
                // null.
                var playing = previewTrack && track == previewTrack;
                SetClass(card, "music-card--playing", playing);
                RefreshShopPreviewButton(card, track);
            }

            if (previewTrack)
            {
                // Scheduled once and then paused and resumed; every 90 ms is about 11 updates a
                // second.
                _musicBarsAnimation ??= _root.schedule
                    .Execute(AnimateMusicBars).Every(90);
                _musicBarsAnimation.Resume();
            }
            else
            {
                _musicBarsAnimation?.Pause();
                ResetMusicBars();
            }
        }

        // Cards that left their panel drop out of the map.
        private void PruneMusicCards()
        {
            // Keys are copied first because removing from a dictionary while enumerating it
            // throws.
            foreach (var stale in _musicCardTracks.Keys
                         .Where(card => card.panel == null).ToList())
                _musicCardTracks.Remove(stale);
        }

        // The beat envelope keeps every bar on the beat while each bar's own
        // noise drifts independently, the way a real level meter shivers.
        private void AnimateMusicBars()
        {
            var track = _audioManager?.PreviewTrack;
            if (!track) return;

            // phase counts beats: at 128 BPM it grows by about 2.13 per second. Without a beat it
            // grows by 2 per second.
            var phase = track.HasBeat
                ? Time.unscaledTime * track.Bpm / 60f
                : Time.unscaledTime * 2f; // no beat - a slow sway to keep it alive
            // With f the fractional part of phase, exp(-4f) is 1 on each beat and decays to about
            // 0.018 just before the next.
            var envelope = Mathf.Exp(-(phase - Mathf.Floor(phase)) * 4f);
            foreach (var (card, cardTrack) in _musicCardTracks)
            {
                // Only cards of the playing track that are still in a panel are animated.
                if (cardTrack != track || card.panel == null) continue;
                var bars = card.Q(className: "music-card__bars");
                if (bars == null) continue;
                for (var i = 0; i < bars.childCount; i++)
                {
                    // Each bar samples the noise at its own offset (i * 7.3), so the bars move
                    // apart from one another.
                    var wander = Mathf.PerlinNoise(Time.unscaledTime * 3f, i * 7.3f);
                    // wander * 0.7 + envelope * 0.5 can reach 1.2, hence the clamp; 0.5 and 1 give
                    // 0.85.
                    bars[i].style.height = Length.Percent(
                        Mathf.Lerp(20f, PreviewSpacing, Mathf.Clamp01(wander * 0.7f + envelope * 0.5f)));
                }
            }
        }
    }
}
