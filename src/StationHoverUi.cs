/*
 * Harmony patches draw a panel of item icons beneath the crosshair hover text while the local
 * player looks at a fireplace, cooking station, fermenter, turret, or a switch that resolves to
 * one of these, and append fill and time hints to those objects' hover strings. After each
 * crosshair update, Refresh resolves the hovered station and may append an input-order line. It
 * then builds a preview through API and hands it to Show. Show lazily creates one static
 * StationHoverUi component on the Hud, fills two pooled grids of Element cells, and rewrites only
 * what changed. LateUpdate hides the panel in any frame where Show did not run, and otherwise
 * keeps it aligned under the hover text. StationSnapshot captures a ZDO's serialized values and
 * can later restore them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CraftFrom
{
    /// <summary>
    /// The class-level attribute lets Harmony's PatchAll find the annotated static methods below.
    /// </summary>
    [HarmonyPatch]
    internal sealed class StationHoverUi : MonoBehaviour
    {
        /// <summary>
        /// At most four rows of five cells, so both grids together never show more than 20 cells.
        /// </summary>
        private const int Columns = 5;
        private const int MaximumRows = 4;
        /// <summary>
        /// Five cells plus four gaps give 5 * 82 + 4 * 5 = 430, the width used for each grid and
        /// for the root.
        /// </summary>
        private const float CellWidth = 82f;
        private const float CellHeight = 96f;
        private const float Spacing = 5f;

        /// <summary>
        /// Vertical space between the cooking-progress grid and the input grid when both are shown.
        /// </summary>
        private const float GroupGap = 12f;
        private static readonly Color32 NextItemColor = new Color32(255, 215, 90, 255);
        /// <summary>
        /// Rich-text opening tags are built once: 70% size in the next-item colour, closed in
        /// AppendInputOrder.
        /// </summary>
        private static readonly string OrderHintStyle = "<size=70%><color=#" + ColorUtility.ToHtmlStringRGB(NextItemColor) + ">";
        /// <summary>
        /// Cached input-order line and the ModText.Revision it was built for; -1 forces a build on
        /// first use.
        /// </summary>
        private static string orderHintLine;
        private static int orderHintRevision = -1;
        /// <summary>
        /// The single live panel; every static member reads and writes through it.
        /// </summary>
        private static StationHoverUi instance;
        /// <summary>
        /// Unscaled time before which creation is not retried after a failed attempt.
        /// </summary>
        private static float nextCreationAttempt;
        /// <summary>
        /// Only the first failure is logged, until Reset clears this.
        /// </summary>
        private static bool loggedFailure;
        private Hud hud;
        private TMP_Text hoverText;
        private GameObject root;
        private GameObject elementTemplate;
        private RectTransform inputGrid;
        private RectTransform progressGrid;
        /// <summary>
        /// Frame in which Show last succeeded; LateUpdate hides the panel in any other frame.
        /// </summary>
        private int lastFrame = -1;
        /// <summary>
        /// The displayed* fields cache what the cells currently show, so Show can skip unchanged
        /// rewrites.
        /// </summary>
        private int displayedRows = -1;
        private int inputCount;
        private int progressCount;
        private StationHoverPreview displayedPreview;
        private IReadOnlyList<CookingProgress> displayedProgress;
        private string displayedLanguage;
        private float displayedScale;
        /// <summary>
        /// Pools only grow; cells past the active counts are hidden, not destroyed.
        /// </summary>
        private readonly List<Element> inputs = new List<Element>();
        private readonly List<Element> occupiedSlots = new List<Element>();

        internal static GameObject Root => instance ? instance.root : null;

        internal static bool Visible => Root && Root.activeInHierarchy;
        /// <summary>
        /// These counts read zero while the panel is hidden, even if cells remain filled.
        /// </summary>
        internal static int VisibleInputCount => Visible ? instance.inputCount : 0;
        internal static int VisibleProgressCount => Visible ? instance.progressCount : 0;
        internal static int VisibleCount => VisibleInputCount + VisibleProgressCount;

        /// <summary>
        /// Creates the panel as soon as the Hud wakes; Show also creates it on demand.
        /// </summary>
        [HarmonyPatch(typeof(Hud), "Awake"), HarmonyPostfix]
        private static void HudReady(Hud __instance)
        {
            if (Enabled()) EnsureCreated(__instance);
        }

        /// <summary>
        /// Ordered to run after the postfix registered under the listed Harmony ID, so that patch's
        /// changes to the hover text come first.
        /// </summary>
        [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
        [HarmonyPostfix, HarmonyAfter("exampledev.FineDining")]
        private static void CrosshairUpdated(Hud __instance, Player player)
        {
            Refresh(__instance, player);
        }

        [HarmonyPatch(typeof(CookingStation), "GetHoverText"), HarmonyPostfix]
        private static void CookingHint(CookingStation __instance, ref string __result)
        {
            // Cooking stations take the non-fuel path; fireplaces below take the fuel path.
            __result = StationFillHint.Append(__instance, false, __result);
        }

        [HarmonyPatch(typeof(Fireplace), "GetHoverText"), HarmonyPostfix]
        private static void FireplaceHint(Fireplace __instance, ref string __result)
        {
            __result = StationFillHint.Append(__instance, true, __result);
        }

        [HarmonyPatch(typeof(Fermenter), "GetHoverText"), HarmonyPostfix]
        private static void FermenterHint(Fermenter __instance, ref string __result)
        {
            // The time hint is applied first, and its result is passed on to the fill hint.
            __result = StationFillHint.Append(__instance, false, StationHoverTime.Append(__instance, false, __result));
        }

        [HarmonyPatch(typeof(Turret), "GetHoverText"), HarmonyPostfix]
        private static void TurretHint(Turret __instance, ref string __result)
        {
            __result = StationFillHint.Append(__instance, false, __result);
        }

        [HarmonyPatch(typeof(Switch), "GetHoverText"), HarmonyPostfix]
        private static void SwitchHint(Switch __instance, ref string __result)
        {
            // Switches get hints only when they resolve to a station, using that station and its
            // fuel flag.
            if (TryResolve(__instance.gameObject, out Component station, out bool fuel))
            {
                __result = StationFillHint.Append(station, fuel, StationHoverTime.Append(station, fuel, __result));
            }
        }

        [HarmonyPatch(typeof(Hud), "OnDestroy"), HarmonyPrefix]
        private static void HudDestroyed(Hud __instance)
        {
            // Runs as a prefix, and only when the Hud being destroyed owns the panel; a second Hud
            // leaves it alone.
            if (instance && instance.hud == __instance) Reset();
        }

        private static bool Enabled()
        {
            // A HoverRows value of zero or less disables the panel, as does a missing config
            // entry.
            return Plugin.PatchesReady && Plugin.HoverPatchesReady &&
                   Plugin.ShowStationIconsAndTimers?.Value == true && Plugin.HoverRows != null &&
                   Plugin.HoverRows.Value > 0;
        }

        private static bool CanShow(Hud currentHud, Player player)
        {
            // Requires the living, non-teleporting local player with a visible crosshair, and no
            // menu, inventory, console, store, text input, map, text viewer or focused chat open.
            return currentHud && player && player == Player.m_localPlayer &&
                   !player.IsDead() && !player.IsTeleporting() && !player.InCutscene() &&
                   currentHud.IsVisible() && currentHud.m_crosshair &&
                   currentHud.m_crosshair.gameObject.activeInHierarchy &&
                   !Menu.IsVisible() && !InventoryGui.IsVisible() && !Console.IsVisible() &&
                   !StoreGui.IsVisible() && !TextInput.IsVisible() && !Minimap.IsOpen() &&
                   (!TextViewer.instance || !TextViewer.instance.IsVisible()) &&
                   (!Chat.instance || !Chat.instance.HasFocus());
        }

        /// <summary>
        /// Runs after every crosshair update. The input-order hint works even with the panel
        /// disabled. Any exception goes to Failed, which hides the panel and logs at most once.
        /// </summary>
        internal static void Refresh(Hud currentHud, Player player)
        {
            try
            {
                bool panelEnabled = Enabled();
                bool inputOrder = Plugin.ShowInputOrderHint?.Value == true;
                // Hide also clears lastFrame, so LateUpdate keeps the panel hidden.
                if ((!panelEnabled && !inputOrder) || !CanShow(currentHud, player) ||
                    !TryResolve(player.GetHoverObject(), out Component station, out bool fuel))
                {
                    Hide();
                    return;
                }

                // The order line is added only where the planner supports the station and
                // execution reports it available.
                if (inputOrder && ProductionPlanner.Supports(station, fuel) &&
                    ProductionExecution.Available(station, false))
                    AppendInputOrder(currentHud.m_hoverName);
                // After the hint is appended, routing may still decline to show the standalone
                // panel.
                if (!panelEnabled || !StationHoverRouting.AllowStandalone(station, fuel))
                {
                    Hide();
                    return;
                }

                StationHoverPreview preview =
                    API.GetStationHoverPreview(station, fuel, API.IsStationFillAllRequested());
                // Cooking progress is gathered only for cooking stations whose preview is usable;
                // other stations pass null.
                IReadOnlyList<CookingProgress> progress =
                    station is CookingStation cooking && preview.Status != "unsupported" &&
                    preview.Status != "unavailable"
                        ? StationHoverTime.CookingSlots(cooking)
                        : null;
                Show(currentHud, preview, progress);
            }
            catch (Exception error)
            {
                Failed(error);
            }
        }

        /// <summary>
        /// The line is rebuilt only when ModText's revision changes. It is skipped when the text
        /// already ends with it, so repeated calls add it only once. For example, "Oven" becomes
        /// "Oven\n" plus the line, and "Oven\n" only gets the line appended.
        /// </summary>
        private static void AppendInputOrder(TMP_Text hover)
        {
            if (!hover || string.IsNullOrEmpty(hover.text)) return;

            int revision = ModText.Revision;
            if (orderHintRevision != revision)
            {
                orderHintLine = OrderHintStyle + ModText.Get("input_order") + "</color></size>";
                orderHintRevision = revision;
            }

            string line = orderHintLine, text = hover.text;
            if (!text.EndsWith(line, StringComparison.Ordinal))
                hover.text = text.EndsWith("\n", StringComparison.Ordinal) ? text + line : text + "\n" + line;
        }

        internal static bool TryResolve(GameObject hovered, out Component station, out bool fuel)
        {
            // Outputs are reset first, so every false return leaves station null and fuel false.
            station = null;
            fuel = false;
            if (!hovered) return false;

            // The hovered object and its parents are searched, so hovering a child collider still
            // finds the station.
            Hoverable hoverable = hovered.GetComponentInParent<Hoverable>();
            if (hoverable is Fireplace fireplace)
            {
                station = fireplace;
                fuel = true;
                return true;
            }

            // Cooking stations with m_addFoodSwitch set are not resolved directly; only a Switch
            // can reach them, through ProductionInput.
            if (hoverable is CookingStation cooking && !cooking.m_addFoodSwitch)
            {
                station = cooking;
                return true;
            }

            if (hoverable is Fermenter fermenter)
            {
                station = fermenter;
                return true;
            }

            if (hoverable is Turret turret)
            {
                station = turret;
                return true;
            }

            // Fireplaces are the only directly resolved type with fuel set; for switches,
            // ProductionInput decides both outputs.
            return hoverable is Switch sw && ProductionInput.TryResolve(sw, out station, out fuel);
        }
        /// <summary>
        /// Returns false and hides the panel when the panel is off, the preview is unusable,
        /// nothing fits, or creation fails. Progress cells claim rows first. For example, with
        /// HoverRows 3 and 7 progress slots, capacity is 15, progress uses 2 rows, and at most (3 -
        /// 2) * 5 = 5 inputs fit.
        /// </summary>
        internal static bool Show(Hud currentHud, StationHoverPreview preview,
                                  IReadOnlyList<CookingProgress> progress = null)
        {
            try
            {
                if (!Enabled() || preview == null || preview.Status == "unsupported" ||
                    preview.Status == "unavailable")
                {
                    Hide();
                    return false;
                }

                // Items, Available, Planned and Backpack are indexed in parallel, so unequal
                // lengths abort through the catch.
                if (preview.Available.Count != preview.Items.Count ||
                    preview.Planned.Count != preview.Items.Count ||
                    preview.Backpack.Count != preview.Items.Count)
                    throw new InvalidOperationException("Invalid hover preview lengths.");

                // Clamped to 0..4; Enabled already rejects values of zero or less.
                int rows = Math.Max(0, Math.Min(MaximumRows, Plugin.HoverRows.Value));
                int activeCapacity = rows * Columns;
                int progressCount = Math.Min((progress?.Count ?? 0), activeCapacity);
                int progressRows = RowCount(progressCount);
                // Inputs are listed only for the "ready" status; other statuses can still show
                // cooking progress.
                int inputCount = preview.Status == "ready"
                    ? Math.Min(preview.Items.Count, (rows - progressRows) * Columns)
                    : 0;
                if (progressCount + inputCount == 0 || !EnsureCreated(currentHud))
                {
                    Hide();
                    return false;
                }

                // Pools grow before any cell is written. On failure, EnsureElements tears the
                // panel down and rethrows into the catch.
                instance.EnsureElements(instance.occupiedSlots, instance.progressGrid, progressCount, true);
                instance.EnsureElements(instance.inputs, instance.inputGrid, inputCount, false);

                string language = Localization.instance?.GetSelectedLanguage() ?? "";
                // A NaN or infinite scale falls back to 1, and the result is clamped to 0.5..2.
                float scale = Plugin.HoverScale.Value;
                if (float.IsNaN(scale) || float.IsInfinity(scale)) scale = 1f;
                scale = Mathf.Clamp(scale, 0.5f, 2f);
                bool languageChanged = instance.displayedLanguage != language;
                bool rowsChanged = instance.displayedRows != rows;
                // Previews and progress lists are compared by reference, not by content. Progress
                // is also rewritten when the language, row count or "collect" status changes.
                bool progressChanged = !ReferenceEquals(instance.displayedProgress, progress) || languageChanged ||
                                       rowsChanged || preview.Status == "collect" !=
                                       (instance.displayedPreview?.Status == "collect");
                if (progressChanged)
                {
                    bool collecting = preview.Status == "collect";
                    // The collect-next highlight applies only while the preview status is
                    // "collect".
                    for (int index = 0; index < progressCount; index++)
                        instance.occupiedSlots[index].SetProgress(
                            progress[index], language, collecting && progress[index].CollectNext);
                    // instance.progressCount still holds the previous count here, because it is
                    // updated further down. This lets the loop hide cells that were shown last
                    // time but are now beyond the new count.
                    for (int index = progressCount; index < instance.progressCount; index++)
                        instance.occupiedSlots[index].Hide();
                    instance.displayedProgress = progress;
                }

                // Compared with the old inputCount before it is overwritten below, so a changed
                // count forces a rewrite.
                bool inputsChanged = !ReferenceEquals(instance.displayedPreview, preview) ||
                                     languageChanged || rowsChanged || instance.inputCount != inputCount;
                if (inputsChanged)
                {
                    for (int index = 0; index < inputCount; index++)
                        instance.inputs[index].SetInput(
                            preview.Items[index], preview.Available[index], language, index == preview.NextIndex);
                    for (int index = inputCount; index < instance.inputCount; index++)
                        instance.inputs[index].Hide();
                    instance.displayedPreview = preview;
                }

                // Also uses the old counts, so the counts must be assigned only after this check.
                bool layoutChanged = instance.inputCount != inputCount || instance.progressCount != progressCount ||
                                     instance.displayedScale != scale;
                if (layoutChanged)
                {
                    int inputRows = RowCount(inputCount);
                    // Inputs sit below the progress grid. For example, 2 progress rows give 2 * 96
                    // + 5 + 12 = 209 units of offset.
                    float offset = progressCount > 0 && inputCount > 0 ? GridHeight(progressRows) + GroupGap : 0f;
                    instance.inputGrid.anchoredPosition = Vector2.down * offset;
                    instance.inputGrid.gameObject.SetActive(inputCount > 0);
                    instance.progressGrid.gameObject.SetActive(progressCount > 0);
                    RectTransform rootRect = (RectTransform)instance.root.transform;
                    rootRect.localScale = Vector3.one * scale;
                    // The root height covers only the grids that are visible.
                    rootRect.sizeDelta = new Vector2(430f,
                        inputCount > 0 ? offset + GridHeight(inputRows) : GridHeight(progressRows));
                    instance.displayedScale = scale;
                }
                instance.displayedLanguage = language;
                instance.displayedRows = rows;
                instance.inputCount = inputCount;
                instance.progressCount = progressCount;
                // This stamp lets LateUpdate keep the panel for this frame.
                instance.lastFrame = Time.frameCount;

                if (!instance.root.activeSelf) instance.root.SetActive(true);
                // Positions the panel at once, so it does not appear at a stale spot for a frame.
                instance.Layout();
                return true;
            }
            catch (Exception error)
            {
                Failed(error);
                return false;
            }
        }

        private static int RowCount(int count)
        {
            // Ceiling division: 0 items give 0 rows, 5 give 1, and 6 give 2.
            return (count + Columns - 1) / Columns;
        }

        private static float GridHeight(int rows)
        {
            // Gaps fall only between rows, so 1 row is 96 and 4 rows are 4 * 96 + 3 * 5 = 399.
            return rows * CellHeight + Math.Max(0, rows - 1) * Spacing;
        }

        /// <summary>
        /// Reuses the panel while it belongs to this Hud. Otherwise, once the throttle allows, it
        /// discards the old panel and builds a new one from the inventory grid's element prefab. A
        /// failure delays the next try by one second of unscaled time.
        /// </summary>
        private static bool EnsureCreated(Hud currentHud)
        {
            if (!currentHud || !currentHud.m_hoverName) return false;
            if (instance && instance.hud == currentHud && instance.root) return true;
            if (Time.unscaledTime < nextCreationAttempt) return false;

            GameObject template = InventoryGui.instance?.m_playerGrid?.m_elementPrefab;
            if (!template) return false;
            // Any panel tied to a previous Hud is destroyed before the new component is added.
            ReleaseCurrent();

            StationHoverUi created = null;
            try
            {
                created = currentHud.gameObject.AddComponent<StationHoverUi>();
                created.Create(currentHud, template);
                instance = created;
                return true;
            }
            catch (Exception error)
            {
                // A half-built component is removed, so instance never points at a broken panel.
                if (created)
                {
                    created.DestroyRoot();
                    Destroy(created);
                }
                nextCreationAttempt = Time.unscaledTime + 1f;
                Failed(error);
                return false;
            }
        }

        /// <summary>
        /// The root is parented beside the hover text and stays inactive until Show activates it.
        /// Its top-left pivot lets Layout place its top-left corner directly.
        /// </summary>
        private void Create(Hud currentHud, GameObject template)
        {
            hud = currentHud;
            hoverText = currentHud.m_hoverName;
            elementTemplate = template;
            root = new GameObject("CraftFrom_StationHints", typeof(RectTransform));
            root.SetActive(false);
            root.transform.SetParent(hoverText.rectTransform.parent, false);

            RectTransform rect = (RectTransform)root.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0f, 1f);
            progressGrid = CreateGrid("CraftFrom_CookingProgress", rect);
            inputGrid = CreateGrid("CraftFrom_Inputs", rect);
        }

        /// <summary>
        /// Adds cells until the pool holds count. If any cell fails, the whole panel is released
        /// and the throttle is set before the exception is rethrown to Show.
        /// </summary>
        private void EnsureElements(List<Element> pool, Transform parent, int count, bool progress)
        {
            if (pool.Count >= count) return;
            try
            {
                while (pool.Count < count)
                    pool.Add(new Element(elementTemplate, parent, pool.Count, progress));
            }
            catch
            {
                ReleaseCurrent();
                nextCreationAttempt = Time.unscaledTime + 1f;
                throw;
            }
        }

        /// <summary>
        /// Grids anchor top-left, wrap at five columns, and are sized for the maximum rows; each
        /// starts inactive until Show enables it.
        /// </summary>
        private static RectTransform CreateGrid(string name, RectTransform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.SetActive(false);
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(430f, GridHeight(MaximumRows));

            GridLayoutGroup grid = go.AddComponent<GridLayoutGroup>();
            grid.startCorner = GridLayoutGroup.Corner.UpperLeft;
            grid.startAxis = GridLayoutGroup.Axis.Horizontal;
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = Columns;
            grid.cellSize = new Vector2(CellWidth, CellHeight);
            grid.spacing = new Vector2(Spacing, Spacing);
            grid.childAlignment = TextAnchor.UpperLeft;
            return rect;
        }

        /// <summary>
        /// Runs each frame after Show. A frame without a fresh Show, or with the panel disabled or
        /// blocked, hides the panel.
        /// </summary>
        private void LateUpdate()
        {
            try
            {
                if (lastFrame != Time.frameCount || !Enabled() || !CanShow(hud, Player.m_localPlayer))
                    Hide();
                else
                    Layout();
            }
            catch (Exception error)
            {
                Failed(error);
            }
        }

        /// <summary>
        /// Anchors the panel 6 units below the bottom-left of the rendered hover text. Pending text
        /// changes are meshed first, so the bounds are current.
        /// </summary>
        private void Layout()
        {
            if (!root || !hoverText || !root.activeSelf) return;
            if (hoverText.havePropertiesChanged) hoverText.ForceMeshUpdate();

            RectTransform source = hoverText.rectTransform;
            // Empty text has no meaningful bounds, so the bottom-left of the rect is used instead;
            // a non-finite bound falls back the same way.
            Vector3 targetPoint = hoverText.textInfo.characterCount > 0
                ? hoverText.textBounds.min
                : new Vector3(source.rect.xMin, source.rect.yMin);
            if (float.IsNaN(targetPoint.x) || float.IsInfinity(targetPoint.x) ||
                float.IsNaN(targetPoint.y) || float.IsInfinity(targetPoint.y))
                targetPoint = new Vector3(source.rect.xMin, source.rect.yMin);

            // Converts from the hover text's local space to the space of the root's parent.
            Vector3 position = root.transform.parent.InverseTransformPoint(source.TransformPoint(targetPoint));
            root.transform.localPosition = new Vector3(position.x, position.y - 6f, 0f);
        }

        internal static void Hide()
        {
            if (!instance) return;
            // Clearing lastFrame keeps LateUpdate hiding the panel until the next successful Show.
            instance.lastFrame = -1;
            if (instance.root && instance.root.activeSelf) instance.root.SetActive(false);
        }

        internal static void Reset()
        {
            // Clears the retry throttle and the logged-failure flag, resets fill-hint state, and
            // destroys the panel.
            nextCreationAttempt = 0f;
            loggedFailure = false;
            StationFillHint.Reset();
            ReleaseCurrent();
        }

        private static void ReleaseCurrent()
        {
            // The static reference is cleared first, so OnDestroy does not clear it a second time.
            StationHoverUi current = instance;
            instance = null;
            if (!current) return;
            current.DestroyRoot();
            Destroy(current);
        }

        private static void Failed(Exception error)
        {
            Hide();
            if (loggedFailure) return;
            loggedFailure = true;
            // Only the innermost exception's message is logged.
            Plugin.Log?.LogWarning($"Station hover icons could not be displayed: {error.GetBaseException().Message}");
        }

        /// <summary>
        /// The root is deactivated before Destroy, which runs later in the frame. The caches are
        /// cleared, so a later panel rewrites every cell.
        /// </summary>
        private void DestroyRoot()
        {
            if (root)
            {
                root.SetActive(false);
                Destroy(root);
            }

            root = null;
            displayedPreview = null;
            displayedProgress = null;
            displayedLanguage = null;
            displayedRows = -1;
            inputs.Clear();
            occupiedSlots.Clear();
            inputGrid = progressGrid = null;
            inputCount = progressCount = 0;
            elementTemplate = null;
            hud = null;
            hoverText = null;
        }

        private void OnDestroy()
        {
            // Clears the static reference only when this component is the live panel.
            if (ReferenceEquals(instance, this)) instance = null;
            DestroyRoot();
        }

        /// <summary>
        /// One grid cell built from the inventory slot prefab: an icon, a name line, and a detail
        /// line showing an amount or progress text.
        /// </summary>
        private sealed class Element
        {
            private readonly GameObject go;
            private readonly Image icon;
            private readonly TMP_Text name;
            private readonly TMP_Text detail;
            private ItemDrop displayedItem;
            private string displayedLanguage;
            private int displayedAmount = -1;

            internal Element(GameObject template, Transform parent, int index, bool progress)
            {
                // Every behaviour except Graphic components is disabled, and raycasts are turned
                // off below, so the cell is inert and does not block clicks.
                go = Instantiate(template, parent);
                go.name = (progress ? "CraftFrom_Slot_" : "CraftFrom_StationInput_") + index;
                Image button = go.GetComponent<Image>();
                if (button) button.enabled = false;
                foreach (MonoBehaviour behaviour in go.GetComponentsInChildren<MonoBehaviour>(true))
                    if (behaviour is not Graphic) behaviour.enabled = false;
                Transform iconTransform = go.transform.Find("icon"), amountTransform = go.transform.Find("amount");
                icon = iconTransform ? iconTransform.GetComponent<Image>() : null;
                name = amountTransform ? amountTransform.GetComponent<TMP_Text>() : null;
                // The prefab must have "icon" and "amount" children; the amount text is reused as
                // the name line.
                if (!icon || !name) throw new InvalidOperationException("Inventory icon template is incomplete.");
                iconTransform.gameObject.SetActive(true);
                foreach (Transform child in go.transform)
                    if (child != iconTransform && child != amountTransform) child.gameObject.SetActive(false);

                RectTransform iconRect = icon.rectTransform;
                iconRect.anchorMin = iconRect.anchorMax = new Vector2(0.5f, 1f);
                iconRect.pivot = new Vector2(0.5f, 1f);
                iconRect.anchoredPosition = Vector2.zero;
                iconRect.sizeDelta = new Vector2(72f, 72f);
                icon.preserveAspect = true;

                // The detail text is cloned before the name is configured, so it starts from the
                // prefab's original text settings.
                detail = CloneText(name, progress ? "CraftFrom_SlotStatus" : "CraftFrom_Available");
                ConfigureText(name, 72f, 24f, 11f, 2);
                // The icon fills the top 72 units and the name the next 24, for the full 96-unit
                // cell. Progress detail spans two lines from the top over the icon. Input detail
                // is a single line at the icon's lower right.
                ConfigureText(detail, progress ? 0f : 51f, progress ? 34f : 20f, progress ? 14f : 13f, progress ? 2 : 1);
                detail.alignment = progress ? TextAlignmentOptions.Top : TextAlignmentOptions.BottomRight;
                detail.color = progress ? new Color32(255, 200, 96, 255) : Color.white;
                detail.fontStyle |= FontStyles.Bold;
                foreach (Graphic graphic in go.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
                Hide();
            }

            private TMP_Text CloneText(TMP_Text template, string label)
            {
                GameObject clone = Instantiate(template.gameObject, go.transform);
                clone.name = label;
                return clone.GetComponent<TMP_Text>();
            }

            /// <summary>
            /// The text is stretched across the cell width minus 4 units, and auto-sizes from size
            /// down to 8 before cutting off with an ellipsis.
            /// </summary>
            private static void ConfigureText(TMP_Text text, float top, float height, float size, int lines)
            {
                text.gameObject.SetActive(true);
                text.enabled = true;
                RectTransform rect = text.rectTransform;
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = new Vector2(1f, 1f);
                rect.pivot = new Vector2(0.5f, 1f);
                rect.anchoredPosition = new Vector2(0f, -top);
                rect.sizeDelta = new Vector2(-4f, height);
                text.fontSize = size;
                text.enableAutoSizing = true;
                text.fontSizeMin = 8f;
                text.fontSizeMax = size;
                text.maxVisibleLines = lines;
                text.textWrappingMode = lines > 1 ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
                text.overflowMode = TextOverflowModes.Ellipsis;
                text.alignment = TextAlignmentOptions.Center;
                text.color = Color.white;
            }
            /// <summary>
            /// The amount uses invariant grouping, so 1234 shows as ×1,234. It is rewritten only
            /// when the amount differs from the last one shown.
            /// </summary>
            internal void SetInput(ItemDrop input, int available, string language, bool isNext)
            {
                if (!ShowItem(input, language)) return;
                name.color = isNext ? NextItemColor : Color.white;
                if (available == displayedAmount) return;
                detail.text = "×" + available.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
                displayedAmount = available;
            }

            internal void SetProgress(CookingProgress slot, string language, bool collectNext)
            {
                // Hidden when the slot's item is missing; the text is written only when it
                // differs.
                if (!ShowItem(slot.Item, language)) return;
                name.color = collectNext ? NextItemColor : Color.white;
                if (detail.text != slot.Text) detail.text = slot.Text;
            }

            /// <summary>
            /// Hides the cell when the item or its shared data is missing. The icon and localized
            /// name are rebuilt only when the item reference or the language changes.
            /// </summary>
            private bool ShowItem(ItemDrop item, string language)
            {
                if (!item || item.m_itemData?.m_shared == null)
                {
                    Hide();
                    return false;
                }

                if (!go.activeSelf) go.SetActive(true);
                if (ReferenceEquals(displayedItem, item) && displayedLanguage == language) return true;
                ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
                Sprite[] icons = shared.m_icons;
                icon.sprite = icons is { Length: > 0 } ? icons[0] : null;
                // Unity's implicit bool conversion hides the icon when the item has no sprite.
                icon.enabled = icon.sprite;
                name.text = Localization.instance != null
                    ? Localization.instance.Localize(shared.m_name)
                    : shared.m_name;
                displayedItem = item;
                displayedLanguage = language;
                return true;
            }

            internal void Hide()
            {
                go.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Serializes a ZDO's values at construction. Restore clears every extra-data key for that ZDO,
    /// reloads the saved values, and bumps the ZDO's data revision.
    /// </summary>
    internal sealed class StationSnapshot
    {
        /// <summary>
        /// The ZDO method is bound once through AccessTools as a delegate and shared by all
        /// instances.
        /// </summary>
        private static readonly Action<ZDO> Dirty = AccessTools.MethodDelegate<Action<ZDO>>(
            AccessTools.DeclaredMethod(typeof(ZDO), "IncreaseDataRevision"));

        private readonly ZDO state;
        private readonly ZPackage values = new ZPackage();

        internal StationSnapshot(ZDO state)
        {
            this.state = state;
            // The snapshot is taken here, so the state at construction is what Restore brings
            // back.
            state.Serialize(values);
        }

        internal void Restore()
        {
            // Returns the ZDO's live extra-data collections, one per value type.
            ZDOExtraData.GetData(state.m_uid, out var floats, out var vectors, out var quats,
                                 out var ints, out var longs, out var strings, out var bytes,
                                 out _);

            // Keys are copied first, because removing entries while walking the live collection
            // would change it mid-loop.
            foreach (int key in CopyKeys(floats)) ZDOExtraData.RemoveFloat(state.m_uid, key);
            foreach (int key in CopyKeys(vectors)) ZDOExtraData.RemoveVec3(state.m_uid, key);
            foreach (int key in CopyKeys(quats)) ZDOExtraData.RemoveQuaternion(state.m_uid, key);
            foreach (int key in CopyKeys(ints)) ZDOExtraData.RemoveInt(state.m_uid, key);
            foreach (int key in CopyKeys(longs)) ZDOExtraData.RemoveLong(state.m_uid, key);
            foreach (int key in CopyKeys(strings)) ZDOExtraData.RemoveString(state.m_uid, key);
            foreach (int key in CopyKeys(bytes)) ZDOExtraData.RemoveByteArray(state.m_uid, key);

            // Rewinds the package so each Restore reads the snapshot from the start.
            values.SetPos(0);
            state.Deserialize(values);
            // Increasing the data revision marks the restored values as a change to the ZDO.
            Dirty(state);
        }

        private static int[] CopyKeys<T>(FastIterableKeyValues<int, T> entries)
        {
            // An empty collection returns the shared empty array instead of allocating.
            if (entries.Count == 0) return System.Array.Empty<int>();
            int[] keys = new int[entries.Count];
            for (int index = 0; index < keys.Length; index++) keys[index] = entries[index].Key;
            return keys;
        }
    }
}
