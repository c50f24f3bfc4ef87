using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace DiamondHotbar
{
    /// <summary>
    /// Renders the diamond next to the real hotbar.
    ///
    /// A widget of our own, not a snapshot of the game's. We take the game's
    /// `HotkeyBar` only for its `m_elementPrefab`, the finished
    /// slot-background-icon-amount-durability element, and build copies of it
    /// here, so nothing in the game's layout code can print over us.
    ///
    /// The widget follows the controller's visible set every frame and never
    /// starts anything on a game element.
    /// </summary>
    public class DiamondHud : MonoBehaviour
    {
        public static DiamondHud Instance;

        DiamondController _controller;
        Dictionary<Dir, Slot> _slots = new Dictionary<Dir, Slot>();
        CanvasGroup _group;
        /// <summary>
        /// Static, so the prefab hierarchy is logged at most once per session, not once per
        /// rebuild.
        /// </summary>
        static bool _loggedHierarchy;
        /// <summary>
        /// The config version last warned about. -1 means none yet.
        /// </summary>
        static int _warnedFor = -1;
        static float _nextBarSearch;

        // the torch window. Its own slot, its own anchor: a torch is not
        // something you rotate onto, so it does not belong on the diamond.
        Slot _torch;                 // builds its own, NOT a diamond slot
        GameObject _torchPrefab;
        Image _torchBkg;
        Color _torchBkgColor, _torchBarColor;
        /// <summary>
        /// The -1 values are sentinels for "not painted or applied yet". They force the first pass
        /// of each check.
        /// </summary>
        Heightmap.Biome _paintedBiome = (Heightmap.Biome)(-1);
        int _paintedConfig = -1, _torchLayout = -1, _torchColors = -1, _beltColors = -1, _statusLayout = -1;
        int _layout = -1, _hintScale = -1;
        // the guardian power, lifted out of the hud's own layout (see below).
        RectTransform _gp;
        Transform _gpParent;          // where it belongs when nobody is using it
        int _gpIndex;                 // its sibling slot, so it goes back where it was
        Vector2 _gpAnchorMin, _gpAnchorMax, _gpPivot, _gpPos, _gpSize;
        Vector3 _gpScale;
        bool _gpAdopted;

        // the belt: a window of its own for the item in the player's utility
        // slot. It is not in the inventory, so there is nothing for SlotInfo
        // to walk.
        Slot _belt;
        Color _beltBkgColor;

        // the status list, and the timers hanging off it: lifted out of the
        // hud the same way.
        RectTransform _status;
        Transform _statusParent;
        int _statusIndex;
        Vector2 _statusAnchorMin, _statusAnchorMax, _statusPivot, _statusPos;
        Vector3 _statusScale;
        bool _statusAdopted;

        bool _qualityDressed;
        float _nextDressTry;
        float _nextReport;

        // The consume key, in the consume slot's bottom-right corner. Our own
        // label, cloned from the slot's amount text the same way the pool
        // count is.
        TMP_Text _hint;
        string _hintText;
        string _hintFor;
        // the secondary-attack key, on the ammo window
        TMP_Text _hintHeavy;
        string _heavyText;
        // when the glyph cache is next flushed
        static float _glyphsUntil;
        /// <summary>
        /// Static, so every widget instance shares the same cached key strings.
        /// </summary>
        static readonly Dictionary<string, string> GlyphCache = new Dictionary<string, string>();

        // what was painted last, and when it last changed
        string _sig = string.Empty;
        /// <summary>
        /// At start, -999 reads as idle for a long time, so immersive mode stays faded until the
        /// first signature change or until busy or combat.
        /// </summary>
        float _lastChange = -999f;

        public static void Ensure(DiamondController controller)
        {
            // There is only one widget. DestroyInstance clears Instance so that the next call can
            // build again.
            if (Instance != null) return;

            var hud = Hud.instance;
            if (hud == null || hud.m_rootObject == null) return;
            // The search is throttled to one try every half second. The timer is static, so it
            // also spaces out rebuilds after DestroyInstance.
            if (Time.unscaledTime < _nextBarSearch) return;
            _nextBarSearch = Time.unscaledTime + 0.5f;

            // GetComponentInChildren includes inactive children, so a present
            // bar is the real one - not a leftover from the previous life.
            var bar = hud.GetComponentInChildren<HotkeyBar>(true);
            // With no bar or no element prefab, nothing is built. The next try comes after the
            // throttle.
            if (bar == null || bar.m_elementPrefab == null) return;

            var go = new GameObject("DiamondHotbar", typeof(RectTransform), typeof(CanvasGroup));
            // Passing false keeps local layout values, so ApplyLayout's anchors are interpreted
            // relative to the hud root.
            go.transform.SetParent(hud.m_rootObject.transform, false);

            Instance = go.AddComponent<DiamondHud>();
            Instance._controller = controller;
            Instance.Build(bar.m_elementPrefab);
        }

        public static void DestroyInstance()
        {
            if (Instance == null) return;
            // The adopted guardian power is parented under this widget's transform, so it has to
            // be handed back before the widget is destroyed. Otherwise the game's own element
            // would be destroyed along with it.
            Instance.ReleaseGuardianPower();   // first, while everything it needs still exists
            Instance.ReleaseStatusList();
            // The torch window hangs off the hud root, not off this widget, so destroying the
            // widget alone would leave it behind.
            if (Instance._torch?.Root != null)
                Destroy(Instance._torch.Root.gameObject);
            Destroy(Instance.gameObject);
            Instance = null;
        }

        // ----- window colours, per biome --------------------------------------

        // The colour configured for a biome; white for anything unlisted or
        // unparsable.
        static Color BiomeColor(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows:     return Parse(Plugin.ColorMeadows.Value, Color.white);
                case Heightmap.Biome.BlackForest: return Parse(Plugin.ColorBlackForest.Value, Color.white);
                case Heightmap.Biome.Swamp:       return Parse(Plugin.ColorSwamp.Value, Color.white);
                case Heightmap.Biome.Mountain:    return Parse(Plugin.ColorMountain.Value, Color.white);
                case Heightmap.Biome.Plains:      return Parse(Plugin.ColorPlains.Value, Color.white);
                case Heightmap.Biome.Mistlands:   return Parse(Plugin.ColorMistlands.Value, Color.white);
                case Heightmap.Biome.AshLands:    return Parse(Plugin.ColorAshlands.Value, Color.white);
                case Heightmap.Biome.DeepNorth:   return Parse(Plugin.ColorDeepNorth.Value, Color.white);
                case Heightmap.Biome.Ocean:       return Parse(Plugin.ColorOcean.Value, Color.white);
                default:                          return Color.white;
            }
        }

        // The windows' own backgrounds, recoloured. Colours are the windows'
        // own color, not an overlay drawn on top of them, so the two stay one
        // thing and the slot rings still mean what they mean.
        // Recolours the slots from the element colours MakeSlot captured,
        // and only when something changed - the biome, or a config value.
        void PaintWindowColors(Player player)
        {
            if (player == null) return;

            bool tint = Plugin.BiomeTint.Value;
            Heightmap.Biome biome = tint ? player.GetCurrentBiome() : (Heightmap.Biome)(-1);
            float t = tint ? Mathf.Clamp01(Plugin.BiomeTintStrength.Value) : 0f;
            float dim = Mathf.Clamp01(Plugin.WindowDarken.Value);
            // Repaints only when the biome or the config version changes. Both stamps start at -1
            // as sentinels so that the first call paints. A value of -1 for the biome also stands
            // for "tint off".
            if (biome == _paintedBiome && Plugin.ConfigVersion == _paintedConfig) return;
            _paintedBiome = biome;
            _paintedConfig = Plugin.ConfigVersion;

            // what the slot should end up: the biome's own colour where the
            // tint is on, white where Color.Lerp leaves it untouched
            Color target = tint ? BiomeColor(biome) : Color.white;

            foreach (var pair in _slots)
            {
                var slot = pair.Value;
                if (slot == null) continue;

                if (slot.Bkg != null)
                {
                    // Every paint starts again from the colour captured at build, so repeated
                    // paints never compound the darkening or the tint.
                    Color c = slot.BkgColor;                 // as the prefab had it
                    // Darkening scales only the colour channels. For example, a prefab background
                    // of (0.2, 0.2, 0.2, 0.8) at WindowDarken 0.5 becomes (0.1, 0.1, 0.1, 0.8).
                    var dark = new Color(c.r * dim, c.g * dim, c.b * dim, c.a);
                    // Tinting blends from the darkened colour toward the biome colour. For
                    // example, with strength 0.25 toward (1, 0, 0), red goes from 0.1 to 0.325 and
                    // green from 0.1 to 0.075.
                    Color final = t > 0f ? Color.Lerp(dark, target, t) : dark;
                    // Lerp also moves alpha toward the target's alpha, so the prefab's opacity is
                    // put back afterwards.
                    final.a = c.a;                           // only the opacity moves
                    slot.Bkg.color = final;
                }

                if (slot.Highlight != null)
                {
                    Color c = slot.HighlightColor;
                    Color final;
                    if (t > 0f)
                    {
                        final = Color.Lerp(c, target, t);
                        final.a = c.a;                       // only the opacity moves
                    }
                    else
                        final = c;
                    slot.Highlight.color = final;
                }
            }
        }

        // The torch window is built lazily, on the first frame it is wanted.
        void EnsureTorchWindow()
        {
            if (_torch != null || _torchPrefab == null) return;
            // off in config: build nothing
            if (!Plugin.ShowTorchWindow.Value) return;
            var hud = Hud.instance;
            var parent = hud != null && hud.m_rootObject != null ? hud.m_rootObject.transform : null;
            if (parent == null) return;
            _torch = MakeSlot(_torchPrefab, "TorchWindow", parent);
            // A failed build leaves _torch null, so the next frame tries again.
            if (_torch?.Root == null) { _torch = null; return; }
            ApplyTorchLayout();
            _torchBkg = FindByName<Image>(_torch.Root, "bkg");
            // PaintTorchWindow turns it on once a lit torch is found.
            _torch.Root.gameObject.SetActive(false);   // off until something is lit
        }

        void ApplyTorchLayout()
        {
            // The layout is reapplied only when the config version changes. The stamp starts at
            // -1, so the first call applies it.
            if (_torch?.Root == null || _torchLayout == Plugin.ConfigVersion) return;
            _torchLayout = Plugin.ConfigVersion;
            var rt = _torch.Root;
            var a = new Vector2(Plugin.TorchWindowAnchorX.Value, Plugin.TorchWindowAnchorY.Value);
            rt.anchorMax = rt.anchorMin = a;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(Plugin.TorchWindowOffsetX.Value, Plugin.TorchWindowOffsetY.Value);
            rt.localScale = Vector3.one;
        }

        static Color Parse(string hex, Color fallback) =>
            ColorUtility.TryParseHtmlString(hex, out var c) ? c : fallback;

        // The lit torch the window shows: whichever hand an ignition leaves it
        // in. Null when unlit, spent, or not a torch.
        static ItemDrop.ItemData BurningTorch(Player player)
        {
            if (player == null) return null;
            var left = Priv.LeftItem(player);
            var right = Priv.RightItem(player);
            // When both hands hold something torch-like, the left hand wins.
            var lit = left != null && Categories.IsTorchLike(left) ? left
                : right != null && Categories.IsTorchLike(right) ? right : null;
            // A torch-like item without durability does not count as lit.
            return lit != null && lit.m_shared.m_useDurability ? lit : null;
        }

        void PaintTorchWindow(Player player)
        {
            EnsureTorchWindow();
            if (_torch?.Root == null) return;
            ApplyTorchLayout();
            var torch = Plugin.ShowTorchWindow.Value ? BurningTorch(player) : null;
            bool show = torch != null;
            if (_torch.Root.gameObject.activeSelf != show) _torch.Root.gameObject.SetActive(show);
            if (!show) return;

            if (_torch.Icon != null)
            {
                // The same reference check as the diamond slots: the icon is swapped only when the
                // torch item itself changes.
                if (!ReferenceEquals(_torch.Shown, torch))
                {
                    _torch.Icon.sprite = torch.GetIcon();
                    _torch.Shown = torch;
                }
                _torch.Icon.enabled = _torch.Icon.sprite != null;
            }
            // a torch has no stack, no mark and no markable quality
            if (_torch.Amount != null) _torch.Amount.text = string.Empty;
            Toggle(_torch.Equipped, false);
            Toggle(_torch.Queued, false);
            if (_torch.Quality != null) Toggle(_torch.Quality.gameObject, false);

            if (_torchColors != Plugin.ConfigVersion)
            {
                _torchColors = Plugin.ConfigVersion;
                _torchBkgColor = Parse(Plugin.TorchWindowBackground.Value, new Color(0.10f, 0.08f, 0.06f, 0.9f));
                _torchBarColor = Parse(Plugin.TorchWindowBar.Value, new Color(0.80f, 0.47f, 0.13f, 1f));
            }
            if (_torchBkg != null) _torchBkg.color = _torchBkgColor;
            if (_torch.Durability != null)
            {
                _torch.Durability.gameObject.SetActive(true);
                _torch.Durability.SetValue(torch.GetDurabilityPercentage());
                _torch.Durability.SetColor(_torchBarColor);
            }
        }

        // The guardian power and the status list can move into the diamond's
        // own spot. Both are put back exactly where they were on release.
        static bool DiamondOwnsHud()
        {
            // with RequireGamepad off, the diamond shows on keyboard too, so
            // it is also the thing that owns the guardian power's spot
            return !Plugin.RequireGamepad.Value || ZInput.IsGamepadActive();
        }

        void AdoptGuardianPower()
        {
            if (_gpAdopted) return;
            var hud = Hud.instance;
            if (hud == null || hud.m_gpRoot == null) return;

            _gp = hud.m_gpRoot;
            _gpParent = _gp.parent;
            // The sibling index is saved so that release restores the original draw order among
            // its siblings.
            _gpIndex = _gp.GetSiblingIndex();
            _gpAnchorMin = _gp.anchorMin;
            _gpAnchorMax = _gp.anchorMax;
            _gpPivot = _gp.pivot;
            _gpPos = _gp.anchoredPosition;
            _gpSize = _gp.sizeDelta;
            _gpScale = _gp.localScale;

            // Passing false keeps the local anchor and position values, which
            // ApplyGuardianPowerLayout overwrites just after. sizeDelta is kept as it is while
            // adopted and restored on release.
            _gp.SetParent(transform, false);
            _gp.SetAsFirstSibling();      // BEHIND the slots, so they draw over it
            _gpAdopted = true;
            ApplyGuardianPowerLayout();
        }

        /// <summary>
        /// The belt window: the item in the player's utility slot.
        ///
        /// Built like the diamond's slots: a copy of the shared
        /// <see cref="HotkeyBar.m_elementPrefab"/> under this widget, placed at
        /// its centre and scaled by config. A belt is not something you rotate
        /// onto, so it does not belong in the ring.
        /// </summary>
        void BuildBeltWindow(GameObject prefab)
        {
            _belt = MakeSlot(prefab, "Belt");
            if (_belt?.Root == null) { _belt = null; return; }

            // One item, no stack, no mark, no quality and no durability.
            if (_belt.Amount != null) _belt.Amount.gameObject.SetActive(false);
            if (_belt.Quality != null) _belt.Quality.gameObject.SetActive(false);
            if (_belt.Pool != null) _belt.Pool.gameObject.SetActive(false);
            if (_belt.Durability != null) _belt.Durability.gameObject.SetActive(false);
            Toggle(_belt.Equipped, false);
            Toggle(_belt.Queued, false);

            _belt.Root.gameObject.SetActive(false);   // off until something is in it
        }

        void ApplyBeltLayout()
        {
            if (_belt?.Root == null) return;
            _belt.Root.anchoredPosition = Vector2.zero;
            _belt.Root.localScale = Vector3.one * Plugin.HudScale.Value * Plugin.BeltWindowScale.Value;
        }

        void PaintBeltWindow(Player player)
        {
            if (_belt?.Root == null) return;

            var item = !Plugin.ShowBeltWindow.Value || player == null
                ? null : Priv.UtilityItem(player);
            // a torch in the belt slot shows in the torch window; two windows
            // drawing one torch helps no one
            if (item != null && Categories.IsTorchLike(item)) item = null;
            bool show = item != null;
            if (_belt.Root.gameObject.activeSelf != show) _belt.Root.gameObject.SetActive(show);
            // Clearing Shown makes the icon load again the next time an item appears.
            if (!show) { _belt.Shown = null; return; }

            if (_belt.Icon != null)
            {
                if (!ReferenceEquals(_belt.Shown, item))
                {
                    _belt.Icon.sprite = item.GetIcon();
                    _belt.Shown = item;
                }
                _belt.Icon.enabled = _belt.Icon.sprite != null;
            }

            if (_beltColors != Plugin.ConfigVersion)
            {
                _beltColors = Plugin.ConfigVersion;
                _beltBkgColor = Parse(Plugin.BeltWindowBackground.Value, new Color(0.10f, 0.08f, 0.06f, 0.9f));
            }
            if (_belt.Bkg != null) _belt.Bkg.color = _beltBkgColor;
        }

        // where the guardian power sits in the game's own layout, whether or
        // not we have adopted it
        bool GuardianPowerSpot(out Transform parent, out Vector2 aMin, out Vector2 aMax, out Vector2 pivot, out Vector2 pos)
        {
            // Once adopted, the power's live parent is this widget, so the saved original spot is
            // reported instead of the current one.
            if (_gpAdopted && _gpParent != null)
            {
                parent = _gpParent; aMin = _gpAnchorMin; aMax = _gpAnchorMax; pivot = _gpPivot; pos = _gpPos;
                return true;
            }
            var hud = Hud.instance;
            var gp = hud != null ? hud.m_gpRoot : null;
            if (gp == null || gp.parent == null) { parent = null; aMin = aMax = pivot = pos = Vector2.zero; return false; }
            parent = gp.parent; aMin = gp.anchorMin; aMax = gp.anchorMax; pivot = gp.pivot; pos = gp.anchoredPosition;
            return true;
        }

        void AdoptStatusList()
        {
            var hud = Hud.instance;
            if (hud == null || hud.m_statusEffectListRoot == null) return;

            if (!_statusAdopted)
            {
                _status = hud.m_statusEffectListRoot;
                _statusParent = _status.parent;
                _statusIndex = _status.GetSiblingIndex();
                _statusAnchorMin = _status.anchorMin;
                _statusAnchorMax = _status.anchorMax;
                _statusPivot = _status.pivot;
                _statusPos = _status.anchoredPosition;
                _statusScale = _status.localScale;
                _statusAdopted = true;
                // Forces a placement on the first frame after each adoption.
                _statusLayout = -1;
            }
            // gated on ConfigVersion: placed once per config change
            if (_statusLayout != Plugin.ConfigVersion)
            {
                // If the game's guardian power is not found, nothing is stamped, so placement is
                // retried on the next frame.
                if (!GuardianPowerSpot(out var parent, out var aMin, out var aMax, out var pivot, out var pos))
                    return;
                _statusLayout = Plugin.ConfigVersion;
                // re-parent only when it is not already there
                if (_status.parent != parent) _status.SetParent(parent, false);
                _status.anchorMin = aMin;
                _status.anchorMax = aMax;
                _status.pivot = pivot;
                // The configured offset is added to the guardian power's own position. For
                // example, a spot at (-100, 50) with offsets (20, -10) places the list at (-80,
                // 40).
                _status.anchoredPosition = pos + new Vector2(Plugin.StatusListOffsetX.Value, Plugin.StatusListOffsetY.Value);
                _status.localScale = Vector3.one * Plugin.StatusListScale.Value;
            }
            MirrorStatusRow();
            ScaleStatusTimers();
        }

        // The game lays a status row's icons out leftward from the row's
        // origin. When every active icon sits left of it, mirror them so the
        // row reads left to right from the same start. A row that is empty or
        // already crosses the origin is left as the game built it.
        void MirrorStatusRow()
        {
            if (_status == null || !Plugin.StatusListLeftToRight.Value) return;
            float min = float.MaxValue, max = float.MinValue;
            for (int i = 0; i < _status.childCount; i++)
            {
                var child = _status.GetChild(i);
                if (!child.gameObject.activeSelf) continue;
                if (!(child is RectTransform rt)) continue;
                float x = rt.anchoredPosition.x;
                if (x < min) min = x;
                if (x > max) max = x;
            }
            // An empty row leaves min at float.MaxValue, so the first test also covers "nothing
            // active". After mirroring, every x is positive, so later frames leave the row alone
            // until the game lays it out leftward again. For example, icons at -32 and -64 become
            // 32 and 64. A lone icon at 0 is not moved.
            if (min >= 0f || max > 0f) return;   // empty, or crossing: leave it as the game built it
            for (int i = 0; i < _status.childCount; i++)
            {
                var child = _status.GetChild(i);
                if (!child.gameObject.activeSelf) continue;
                if (!(child is RectTransform rt)) continue;
                var pos = rt.anchoredPosition;
                rt.anchoredPosition = new Vector2(-pos.x, pos.y);
            }
        }

        void ReleaseStatusList()
        {
            if (!_statusAdopted) return;
            // The flag is cleared before the null check, so a list that no longer exists is not
            // released again on every frame.
            _statusAdopted = false;
            if (_status == null || _statusParent == null) return;

            _status.SetParent(_statusParent, false);
            _status.SetSiblingIndex(_statusIndex);
            _status.anchorMin = _statusAnchorMin;
            _status.anchorMax = _statusAnchorMax;
            _status.pivot = _statusPivot;
            _status.anchoredPosition = _statusPos;
            _status.localScale = _statusScale;
        }

        /// <summary>
        /// Scales each active status-effect icon's "TimeText" child to the
        /// configured size - enumerated fresh every frame rather than captured
        /// once, because icons come and go with effects.
        /// </summary>
        void ScaleStatusTimers()
        {
            if (_status == null) return;
            var want = Vector3.one * Plugin.StatusTimerScale.Value;
            for (int i = 0; i < _status.childCount; i++)
            {
                var icon = _status.GetChild(i);
                if (!icon.gameObject.activeSelf) continue;   // pooled icons stay in the hierarchy, disabled
                var time = icon.Find("TimeText");
                // The scale is written only when it differs.
                if (time != null && time.localScale != want) time.localScale = want;
            }
        }

        void ApplyGuardianPowerLayout()
        {
            if (!_gpAdopted || _gp == null) return;
            // anchor to the diamond's own centre, exactly like the four slots
            _gp.anchorMin = _gp.anchorMax = new Vector2(0.5f, 0.5f);
            _gp.pivot = new Vector2(0.5f, 0.5f);
            _gp.anchoredPosition = Vector2.zero;
            _gp.localScale = Vector3.one * Plugin.GuardianPowerScale.Value;
        }

        void ReleaseGuardianPower()
        {
            if (!_gpAdopted) return;
            _gpAdopted = false;
            if (_gp == null || _gpParent == null) return;

            _gp.SetParent(_gpParent, false);
            _gp.SetSiblingIndex(_gpIndex);
            _gp.anchorMin = _gpAnchorMin;
            _gp.anchorMax = _gpAnchorMax;
            _gp.pivot = _gpPivot;
            _gp.anchoredPosition = _gpPos;
            _gp.sizeDelta = _gpSize;
            _gp.localScale = _gpScale;
        }

        void Build(GameObject elementPrefab)
        {
            _group = GetComponent<CanvasGroup>();
            // The widget never takes input or blocks raycasts. It starts fully transparent and
            // FadeWidget brings it in.
            _group.interactable = false;
            _group.blocksRaycasts = false;
            _group.alpha = 0f;

            if (Plugin.LogPrefabHierarchy.Value && !_loggedHierarchy)
            {
                _loggedHierarchy = true;
                var sb = new StringBuilder("hotbar element prefab hierarchy:\n");
                DumpHierarchy(elementPrefab.transform, 0, sb);
                Plugin.Instance.Log.LogInfo(sb.ToString());
            }

            _slots[Dir.Up] = MakeSlot(elementPrefab, "Up");
            _slots[Dir.Down] = MakeSlot(elementPrefab, "Down");
            _slots[Dir.Left] = MakeSlot(elementPrefab, "Left");
            // This must follow the left slot's MakeSlot, because the label is a clone of that
            // slot's amount text.
            BuildPoolLabel(_slots[Dir.Left]);      // only the left holds more than one
            _slots[Dir.Right] = MakeSlot(elementPrefab, "Right");
            _slots[Dir.Ammo] = MakeSlot(elementPrefab, "Ammo");   // the ammo window
            _torchPrefab = elementPrefab;          // kept for the torch window, built lazily
            BuildBeltWindow(elementPrefab);
            // The hint builders clone labels from the Right and Ammo slots, so they must run after
            // those slots exist.
            BuildConsumeHint();
            BuildMacroHints();
            // Layout comes last so that it places every slot and the belt window built above.
            ApplyLayout();
        }

        // Where each slot sits relative to the diamond's centre.
        static Vector2 Offset(Dir dir, float r)
        {
            switch (dir)
            {
                case Dir.Up:   return new Vector2(0f, r);
                case Dir.Down: return new Vector2(0f, -r);
                case Dir.Left: return new Vector2(-r, 0f);
                // The ammo window sits left of centre and is raised by the gap. For example, with
                // r = 100, AmmoSlotOffsetX 10 and AmmoSlotGap 60, it sits at (-90, 60).
                case Dir.Ammo: return new Vector2(-r + Plugin.AmmoSlotOffsetX.Value, Plugin.AmmoSlotGap.Value);
                // Right, and any direction not listed above, goes on the right.
                default:       return new Vector2(r, 0f);
            }
        }

        void ApplyLayout()
        {
            var rt = (RectTransform)transform;
            rt.anchorMin = rt.anchorMax = new Vector2(Plugin.HudAnchorX.Value, Plugin.HudAnchorY.Value);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(Plugin.HudOffsetX.Value, Plugin.HudOffsetY.Value);
            rt.sizeDelta = Vector2.zero;

            float radius = Plugin.HudRadius.Value;
            float scale = Plugin.HudScale.Value;
            foreach (var pair in _slots)
            {
                if (pair.Value?.Root == null) continue;
                pair.Value.Root.anchoredPosition = Offset(pair.Key, radius);
                // The ammo slot scales on top of the shared HUD scale. For example, HudScale 1.2
                // and AmmoSlotScale 0.5 give 0.6.
                pair.Value.Root.localScale = Vector3.one * scale * (pair.Key == Dir.Ammo ? Plugin.AmmoSlotScale.Value : 1f);
                if (pair.Key == Dir.Ammo && pair.Value.Amount != null)
                    pair.Value.Amount.transform.localScale = Vector3.one * Plugin.AmmoCountScale.Value;
            }
            ApplyGuardianPowerLayout();
            ApplyBeltLayout();
            // Stamped so that LateUpdate re-lays out only after a config change.
            _layout = Plugin.ConfigVersion;
            WarnIfOffScreen(rt);
        }

        // once per config change, so a bad anchor is reported but not spammed
        static void WarnIfOffScreen(RectTransform rt)
        {
            var pos = rt.position;
            bool off = pos.x < 0f || pos.x > Screen.width || pos.y < 0f || pos.y > Screen.height;
            // _warnedFor is static, so each config version warns at most once, even across
            // rebuilds.
            if (!off || Plugin.ConfigVersion == _warnedFor) return;
            _warnedFor = Plugin.ConfigVersion;
            Plugin.Instance.Log.LogWarning(
                $"Diamond centre is off screen at {pos} (screen {Screen.width}x{Screen.height}). "
                + "Check AnchorX/AnchorY and PixelOffsetX/PixelOffsetY.");
        }

        static void DumpHierarchy(Transform t, int depth, StringBuilder sb)
        {
            sb.Append(' ', depth * 2).Append(t.name);
            foreach (var component in t.GetComponents<Component>())
            {
                if (component != null && !(component is Transform))
                    sb.Append(" [").Append(component.GetType().Name).Append(']');
            }
            sb.AppendLine();
            for (int i = 0; i < t.childCount; i++)
                DumpHierarchy(t.GetChild(i), depth + 1, sb);
        }

        Slot MakeSlot(GameObject prefab, string name)
        {
            return MakeSlot(prefab, name, transform);
        }

        // Builds one slot as a copy of the game's own element prefab, so the
        // background, icon frame, amount and durability bar are the game's
        // geometry and stay put under every skin and UI scale.
        Slot MakeSlot(GameObject prefab, string name, Transform parent)
        {
            var go = Instantiate(prefab, parent, false);
            go.name = "Slot" + name;
            go.SetActive(true);

            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);

            var slot = new Slot
            {
                Root = rt,
                Icon = FindIcon(go.transform),
                Amount = FindByName<TMP_Text>(go.transform, "amount"),
                Binding = FindByName<TMP_Text>(go.transform, "binding"),
                Equipped = FindChild(go.transform, "equiped", "equipped"),
                Queued = FindChild(go.transform, "queued"),
                Selection = FindChild(go.transform, "selected", "selection"),
            };
            slot.Durability = go.GetComponentInChildren<GuiBar>(true);

            var group = go.GetComponent<CanvasGroup>();
            // An existing CanvasGroup on the prefab copy is reused rather than adding a second
            // one.
            if (group == null) group = go.AddComponent<CanvasGroup>();
            slot.Group = group;
            slot.Group.interactable = false;
            slot.Group.blocksRaycasts = false;

            // Cloned after Amount is found, since CloneLabel copies the amount text. It is
            // anchored to the top-right corner.
            slot.Quality = CloneLabel(slot, "Quality", new Vector2(1f, 1f));

            slot.Bkg = FindByName<Image>(go.transform, "bkg");
            // The prefab's colours are captured once, before any painting, as the base for
            // PaintWindowColors.
            if (slot.Bkg != null) slot.BkgColor = slot.Bkg.color;
            slot.Highlight = slot.Equipped != null ? slot.Equipped.GetComponent<Image>() : null;
            if (slot.Highlight != null) slot.HighlightColor = slot.Highlight.color;

            // the hotbar's key number and selection frame mean nothing here
            if (slot.Binding != null) slot.Binding.gameObject.SetActive(false);
            if (slot.Selection != null) slot.Selection.SetActive(false);
            return slot;
        }

        void BuildConsumeHint()
        {
            _hint = CloneLabel(_slots[Dir.Right], "ConsumeHint", new Vector2(1f, 0f));
        }

        // A hint on the ammo window: the key for the secondary attack, shown
        // while the ammo weapon has none of its own.
        void BuildMacroHints()
        {
            // top-left corner of the ammo window
            _hintHeavy = CloneLabel(_slots[Dir.Ammo], "HeavyHint", new Vector2(0f, 1f));
        }

        // Drops the cached key glyphs so the next paint reads the new bindings.
        public static void NoteBindingsChanged()
        {
            GlyphCache.Clear();
            _glyphsUntil = 0f;
        }

        /// Human label for this action: its current first binding, read from
        /// the game's own Localization. Empty while Localization does not
        /// exist yet - and not cached then, so it is tried again.
        static string ActionString(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            if (Time.unscaledTime > _glyphsUntil)
            {
                // The whole cache is dropped every 2 seconds, so changed bindings show within that
                // time without a lookup on every frame.
                _glyphsUntil = Time.unscaledTime + 2f;
                GlyphCache.Clear();   // bindings can change any time; be honest, but not every frame
            }
            else if (GlyphCache.TryGetValue(name, out var hit)) return hit;

            var loc = Localization.instance;
            if (loc == null) return string.Empty;   // not cached: try again later

            // A null answer is stored as an empty string, so an action with no binding is cached
            // rather than asked again on every frame.
            string s = loc.GetBoundKeyString(name, true) ?? string.Empty;
            GlyphCache[name] = s;
            return s;
        }

        /// Show/hide + value write shared by every hint, but the text cache is
        /// per-hint (an empty string is a real answer and must not loop).
        static void SetHint(TMP_Text label, ref string cached, string text, bool on)
        {
            if (label == null) return;
            // cached starts null, so the first call always writes. Setting it back to null forces
            // a rewrite.
            if (on && text != cached)
            {
                cached = text;
                label.text = text;
            }
            // An empty key string hides the label even when it is wanted.
            bool shown = on && !string.IsNullOrEmpty(text);
            if (label.gameObject.activeSelf != shown) label.gameObject.SetActive(shown);
        }

        void PaintMacroHints(Player player)
        {
            var heavyWeapon = DiamondController.AmmoWeapon(player);
            bool showHeavy = Plugin.ShowMacroHints.Value && heavyWeapon != null
                && !heavyWeapon.HaveSecondaryAttack();
            SetHint(_hintHeavy, ref _heavyText, ActionString("JoySecondaryAttack"), showHeavy);
            if (_hintHeavy != null && _hintScale != Plugin.ConfigVersion)
            {
                _hintScale = Plugin.ConfigVersion;
                // This undoes the ammo slot's own scale, so the hint keeps the size of the other
                // labels. For example, at AmmoSlotScale 0.5 the hint is scaled by 2. The floor of
                // 0.01 keeps a zero scale from dividing by zero.
                _hintHeavy.transform.localScale = Vector3.one / Mathf.Max(0.01f, Plugin.AmmoSlotScale.Value);
            }
        }

        // The text is fetched lazily, not at build: Localization.instance does
        // not exist in a scene with only Menu/Start.
        void PaintConsumeHint(Player player)
        {
            if (_hint == null) return;

            string action = Plugin.Consume.Button;
            if (action != _hintFor)
            {
                _hintFor = action;
                // A different consume action invalidates the cached text, so the new key is
                // written even if its string happens to match.
                _hintText = null;
            }

            string value = ActionString(action);
            bool show = Plugin.ShowConsumeHint.Value && _controller != null
                && _controller.Display(player, Dir.Right).Item != null;
            SetHint(_hint, ref _hintText, value, show);
        }

        // A label of our own: a clone of the slot's amount text, which the
        // prefab has already dealt with for every UI scale and theme.
        static TMP_Text CloneLabel(Slot slot, string name, Vector2 corner)
        {
            if (slot?.Amount == null || slot.Root == null) return null;

            var go = Instantiate(slot.Amount.gameObject, slot.Root, false);
            go.name = name;
            go.SetActive(false);

            // Localize would fill the text in itself; the clone's text is ours.
            foreach (var localize in go.GetComponentsInChildren<Localize>(true))
                Destroy(localize);

            var rt = (RectTransform)go.transform;
            // The label's centre sits exactly on the chosen corner.
            rt.anchorMin = rt.anchorMax = corner;   // one corner each, never over the icon
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;

            var text = go.GetComponent<TMP_Text>();
            if (text != null)
            {
                text.alignment = TextAlignmentOptions.Center;
                text.enableWordWrapping = false;
                text.overflowMode = TextOverflowModes.Overflow;
                text.text = string.Empty;
            }
            return text;
        }

        // The left slot is the only one that shows a spear pool, so it is the
        // only one that gets this label, in its top-left corner.
        static void BuildPoolLabel(Slot slot)
        {
            slot.Pool = CloneLabel(slot, "SpearPool", new Vector2(0f, 1f));
        }

        static void PaintQuality(Slot slot, ItemDrop.ItemData item)
        {
            if (slot.Quality == null) return;

            // shown when enabled and the item has a quality worth marking
            bool show = Plugin.ShowQuality.Value
                && item?.m_shared != null && item.m_shared.m_maxQuality > 1;

            if (show && item.m_quality != slot.ShownQuality)
            {
                slot.ShownQuality = item.m_quality;
                slot.Quality.text = item.m_quality.ToString();
            }
            Toggle(slot.Quality.gameObject, show);
        }

        // Dresses the quality labels in the colour, size, style and font of the
        // inventory element's own quality text, once it can be found.
        void DressQuality()
        {
            if (_qualityDressed) return;

            // retried every half second until the inventory exists
            if (Time.unscaledTime < _nextDressTry) return;
            _nextDressTry = Time.unscaledTime + 0.5f;

            var grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
            var element = grid != null ? grid.m_elementPrefab : null;
            var prefab = element != null ? element.GetComponent<InventoryElement>() : null;
            var source = prefab != null ? prefab.m_quality : null;
            // When the inventory or its quality text cannot be found, this gives up until the
            // half-second retry.
            if (source == null) return;

            // This is set before dressing, so the copy happens once per widget and later calls
            // return at once.
            _qualityDressed = true;
            foreach (var pair in _slots)
            {
                var label = pair.Value?.Quality;
                if (label == null) continue;

                label.color = source.color;
                label.fontSize = source.fontSize;
                label.fontStyle = source.fontStyle;
                if (source.font != null) label.font = source.font;
            }
        }

        // the spear pool: number only, shown only when there is more than one
        void PaintPool(Player player, Slot slot, ItemDrop.ItemData item)
        {
            if (slot.Pool == null) return;
            int pool = Plugin.ShowSpearCount.Value && _controller != null
                ? _controller.SpearPool(player, item) : 0;
            // A single spear shows no number. Only a pool of two or more shows it.
            bool show = pool > 1;
            if (show && pool != slot.ShownPool)
            {
                slot.ShownPool = pool;
                slot.Pool.text = pool.ToString();
            }
            Toggle(slot.Pool.gameObject, show);
        }

        // Once a second, when DebugGates is on: why the widget shows or not,
        // and where it is.
        void Report(bool show)
        {
            if (!Plugin.DebugGates.Value || Time.unscaledTime < _nextReport) return;
            _nextReport = Time.unscaledTime + 1f;

            var rt = (RectTransform)transform;
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            // corners[0] is the bottom-left world corner and corners[2] the top-right one.
            Plugin.Instance.Log.LogInfo(
                $"show={show} blockedBy={DiamondController.BlockedBy() ?? "-"} "
                + $"alpha={_group.alpha:0.00} slots={_slots.Count} "
                + $"anchored={rt.anchoredPosition} worldMin={corners[0]} worldMax={corners[2]} "
                + $"screen={Screen.width}x{Screen.height} activeInHierarchy={gameObject.activeInHierarchy}");
        }

        void LateUpdate()
        {
            // This is checked every frame, so switching input hands the guardian power back to the
            // game or takes it again.
            if (Plugin.GuardianPowerInCentre.Value && DiamondOwnsHud()) AdoptGuardianPower();
            else ReleaseGuardianPower();

            if (Plugin.MoveStatusList.Value) AdoptStatusList();
            else ReleaseStatusList();

            if (_layout != Plugin.ConfigVersion) ApplyLayout();

            bool show = DiamondController.ShouldBeActive();
            Report(show);
            var player = Player.m_localPlayer;
            // Busy is considered only while the widget is shown.
            bool busy = show && DiamondController.IsBusy(player);

            if (show && player != null && _controller != null)
            {
                // The static builder is reset rather than reallocated. A new string is made only
                // when the signature differs from the last one.
                SigBuilder.Length = 0;
                foreach (var pair in _slots)
                {
                    var info = _controller.Display(player, pair.Key);
                    Paint(player, pair.Value, info);
                    Describe(info);
                    if (pair.Value?.Pool != null)
                    {
                        // The pool size is part of the signature only for the slot that shows it,
                        // so a change in the pool counts as activity.
                        AppendInt(SigBuilder, _controller.SpearPool(player, info.Item));
                        SigBuilder.Append('|');
                    }
                }
                PaintConsumeHint(player);
                PaintMacroHints(player);
                DressQuality();
                NoteSignature();
            }

            PaintWindowColors(player);
            PaintTorchWindow(player);
            PaintBeltWindow(player);
            FadeWidget(show, busy, player);
            FadeSlots(show, player);
        }

        // any change in what the slots show counts as activity
        void NoteSignature()
        {
            if (Same(SigBuilder, _sig)) return;
            _sig = SigBuilder.ToString();
            _lastChange = Time.unscaledTime;
        }

        static bool Same(StringBuilder sb, string s)
        {
            // The builder is compared with the last string character by character, so no string is
            // built just to compare. A null string never matches.
            if (s == null || sb.Length != s.Length) return false;
            for (int i = 0; i < s.Length; i++)
                if (sb[i] != s[i]) return false;
            return true;
        }

        // ----- the immersive fade ----------------------------------------------

        // Targeted, or recently in combat.
        static bool InCombat(Player player)
        {
            if (player == null) return false;
            if (player.IsTargeted()) return true;
            return Priv.LastCombatTimer(player) < Plugin.CombatSeconds.Value;
        }

        // Fades the whole widget: out when hidden or, in immersive mode, when
        // idle; to the busy alpha while busy. Being busy or in combat counts
        // as activity.
        void FadeWidget(bool show, bool busy, Player player)
        {
            if (_group == null) return;

            // Busy and combat refresh the activity time on every frame, so immersive mode never
            // fades the widget during them.
            if (busy || InCombat(player)) _lastChange = Time.unscaledTime;
            bool idle = Plugin.ImmersiveMode.Value
                && Time.unscaledTime - _lastChange > Plugin.ImmersiveIdleSeconds.Value;

            // Hidden or idle means 0. Busy means the configured busy alpha. Otherwise the target
            // is 1.
            float target = !show ? 0f : idle ? 0f : busy ? Plugin.HudBusyAlpha.Value : 1f;
            _group.alpha = Approach(_group.alpha, target);
        }

        // Fades each slot on its own. The left slot ignores the widget's fade
        // while a lit torch is pinned; the ammo window shows only when the
        // controller says so; any other slot hides once it has been empty for
        // longer than the setting.
        void FadeSlots(bool show, Player player)
        {
            float hide = Plugin.EmptySlotHideSeconds.Value;
            // the pin's window: lit torch in hand, and the user wants a seat
            var pinned = show && player != null && Plugin.PinLitTorchSlot.Value
                && DiamondController.HeldTorch(player) != null;
            var fifth = show && player != null && DiamondController.FifthWindowShows(player);
            foreach (var pair in _slots)
            {
                var slot = pair.Value;
                if (slot?.Group == null) continue;
                bool shield = pinned && pair.Key == Dir.Left;
                // Written only when it differs. With ignoreParentGroups set, the left slot no
                // longer inherits the widget group's alpha, so it stays visible while the rest of
                // the widget fades out.
                if (slot.Group.ignoreParentGroups != shield) slot.Group.ignoreParentGroups = shield;
                // While hidden, shield is always false, so every slot fades out, the left one
                // included.
                if (!show) slot.Group.alpha = Approach(slot.Group.alpha, 0f);
                else if (shield) slot.Group.alpha = Approach(slot.Group.alpha, 1f);
                else
                {
                    bool forceHide = pair.Key == Dir.Ammo
                        ? !fifth
                        : hide > 0f && slot.EmptySince > 0f
                            && Time.unscaledTime - slot.EmptySince > hide;
                    slot.Group.alpha = Approach(slot.Group.alpha, forceHide ? 0f : 1f);
                }
            }
        }

        // Move alpha toward its target without exceeding either speed rule.
        static float Approach(float current, float target)
        {
            float speed = target > current ? Plugin.FadeInSeconds.Value : Plugin.FadeOutSeconds.Value;
            // A fade time of zero or less gives a step of 1, which covers the whole 0..1 alpha
            // range in one frame, so the fade snaps. For example, a fade time of 0.5 s at 0.016 s
            // per frame moves the alpha 0.032 per frame, so a full fade takes about 31 frames.
            float delta = speed <= 0f ? 1f : Time.unscaledDeltaTime / speed;
            return Mathf.MoveTowards(current, target, delta);
        }

        void Paint(Player player, Slot slot, DiamondController.SlotInfo info)
        {
            if (slot.Root == null) return;

            // Time the slot has been left holding nothing; the fade target reads
            // this and forces the slot fully hidden once past the setting.
            if (info.Item == null)
            {
                // Stamped only on the transition to empty, so the elapsed time counts from the
                // first empty frame.
                if (slot.EmptySince == 0f) slot.EmptySince = Time.unscaledTime;
            }
            else slot.EmptySince = 0f;

            PaintPool(player, slot, info.Item);
            PaintQuality(slot, info.Item);

            if (info.Item == null)
            {
                if (slot.Icon != null) slot.Icon.enabled = false;
                // ShownStack starts at -1, so the first empty paint still clears any text the
                // prefab had.
                if (slot.Amount != null && slot.ShownStack != 0)
                {
                    slot.ShownStack = 0;
                    slot.Amount.text = string.Empty;
                }
                Toggle(slot.Equipped, false);
                Toggle(slot.Queued, false);
                if (slot.Durability != null) slot.Durability.gameObject.SetActive(false);
                slot.Shown = null;
                return;
            }

            // the sprite is set only when the item changes
            if (slot.Icon != null)
            {
                // The sprite changes only when a different ItemData instance comes in. The same
                // item with a new stack or durability keeps its sprite.
                if (!ReferenceEquals(slot.Shown, info.Item))
                {
                    slot.Icon.sprite = info.Item.GetIcon();
                    slot.Shown = info.Item;
                }
                slot.Icon.enabled = slot.Icon.sprite != null;
            }

            if (slot.Amount != null)
            {
                // Items that cannot stack show no number, which is stored as 0 and written as an
                // empty string.
                int shownStack = info.Item.m_shared.m_maxStackSize > 1 ? info.Item.m_stack : 0;
                if (shownStack != slot.ShownStack)
                {
                    slot.ShownStack = shownStack;
                    slot.Amount.text = shownStack > 0 ? shownStack.ToString() : string.Empty;
                }
            }

            PaintDurability(slot, info.Item);
            Toggle(slot.Equipped, DiamondController.IsHeldOrStashed(player, info.Item));
            Toggle(slot.Queued, player.IsEquipActionQueued(info.Item));
        }

        static readonly StringBuilder SigBuilder = new StringBuilder(64);

        static void Describe(DiamondController.SlotInfo info)
        {
            SigBuilder.Append(info.Item?.m_shared?.m_name ?? "-").Append('+');
            AppendInt(SigBuilder, info.Item?.m_quality ?? 0);
            SigBuilder.Append(':');
            AppendInt(SigBuilder, info.Index);
            SigBuilder.Append('/');
            AppendInt(SigBuilder, info.Count);
            SigBuilder.Append('x');
            AppendInt(SigBuilder, info.Item?.m_stack ?? 0);
            SigBuilder.Append('|');
        }

        // no int.ToString() in the per-frame describe: stacks and counts are
        // small non-negative ints, the digits go out directly
        static void AppendInt(StringBuilder sb, int v)
        {
            // Negating int.MinValue overflows back to int.MinValue, so that one value cannot take
            // the digit path below and goes out through ToString instead.
            if (v == int.MinValue) { sb.Append(v.ToString()); return; } // edge: not reachable
            if (v < 0) { sb.Append('-'); v = -v; }
            // Recursing before appending puts the most significant digit first. For example, 307
            // calls itself with 30, which calls itself with 3, and the output is '3', '0', '7'.
            if (v >= 10) AppendInt(sb, v / 10);
            sb.Append((char)('0' + v % 10));
        }

        // The game's bar. A broken item gets a full bar flashing red rather
        // than an empty one.
        static void PaintDurability(Slot slot, ItemDrop.ItemData item)
        {
            if (slot.Durability == null) return;
            if (!item.m_shared.m_useDurability) { slot.Durability.gameObject.SetActive(false); return; }

            slot.Durability.gameObject.SetActive(true);

            if (item.m_durability <= 0f)
            {
                // A broken item gets a full bar. Its colour then alternates between red and fully
                // transparent.
                slot.Durability.SetValue(1f);
                // sin(t * 10) changes sign about every 0.31 s. This uses Time.time, so the flash
                // stops while game time is paused.
                slot.Durability.SetColor(Mathf.Sin(Time.time * 10f) > 0f
                    ? Color.red : new Color(0f, 0f, 0f, 0f));
            }
            else
            {
                slot.Durability.SetValue(item.GetDurabilityPercentage());
                slot.Durability.ResetColor();
            }
        }

        static void Toggle(GameObject go, bool on)
        {
            // SetActive is called only on a real change.
            if (go != null && go.activeSelf != on) go.SetActive(on);
        }

        // First component below root whose object name contains one of the
        // given lowercase names.
        static T FindByName<T>(Transform root, params string[] names) where T : Component
        {
            foreach (var component in root.GetComponentsInChildren<T>(true))
            {
                // Matching is a case-insensitive substring check, so the names passed in must be
                // lowercase. For example, "equiped" and "equipped" both match a child called
                // "Equiped". The search includes the root and inactive children, and the first
                // match in child order wins.
                var lower = component.gameObject.name.ToLowerInvariant();
                foreach (var name in names)
                    if (lower.Contains(name)) return component;
            }
            return null;
        }

        // the image named "icon", else the first image below the root
        static Image FindIcon(Transform root)
        {
            var icon = FindByName<Image>(root, "icon");
            if (icon != null) return icon;
            foreach (var image in root.GetComponentsInChildren<Image>(true))
                if (image.transform != root) return image;
            return null;
        }

        static GameObject FindChild(Transform root, params string[] names)
        {
            foreach (var child in root.GetComponentsInChildren<Transform>(true))
            {
                var lower = child.gameObject.name.ToLowerInvariant();
                foreach (var name in names)
                    if (lower.Contains(name)) return child.gameObject;
            }
            return null;
        }

        /// <summary>One game element, dressed as a diamond slot.</summary>
        class Slot
        {
            public RectTransform Root;
            public Image Icon;
            public TMP_Text Amount;
            public GuiBar Durability;
            public TMP_Text Binding;
            public GameObject Equipped;
            public GameObject Queued;
            public GameObject Selection;

            /// <summary>
            /// The item whose icon is currently set. It is compared by reference to skip redundant
            /// sprite loads.
            /// </summary>
            public ItemDrop.ItemData Shown;

            // Our own fade controller. Only ignoreParentGroups is ever set
            // true, and only on the left slot while a lit torch is pinned.
            public CanvasGroup Group;
            // Time.unscaledTime at which this slot last went empty; 0 = holds
            // something. Drives the EmptySlotHideSeconds setting.
            public float EmptySince;
            // the spear pool this slot's incumbent stands for (count cloned off
            // the slot's amount text)
            public TMP_Text Pool;
            // quality marks, like the count: a clone of the amount text
            public TMP_Text Quality;

            // Edge-triggered cache for the overlays: text is rewritten only
            // when its value changes, not every rendered frame.
            public int ShownStack = -1;
            public int ShownPool = -1;
            public int ShownQuality = -1;

            // Background tint support (window tintable through BiomeTint)
            public Image Bkg;
            public Color BkgColor;

            // Per-element highlight glow (tintable through BiomeTint)
            public Image Highlight;
            public Color HighlightColor;
        }
    }
}
