/*
 * Builds a screen-space overlay the first time it is needed and fills it with a scrollable
 * rich-text table of filming points read from the BigNumbers asset. Open builds the UI once
 * through EnsureInstance, then calls Populate on every open, so the rows follow the current day
 * and whatever assets are loaded; Close, the CLOSE button and ESC only hide it. Populate reflects
 * over the public float fields of BigNumbers, splits them into monster rows and player-action
 * rows, and converts each score into views for the current day. Monster rows also get a threat
 * cost, taken from live BudgetCost components when a name token matches and otherwise from a
 * built-in table.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Zorro.Core;

namespace CW_NativeOptionsAudioVideo
{
    /// <summary>
    /// Overlay listing monster and action filming points.
    /// Iterates over the BigNumbers asset using Reflection to grab all live values and adapt dynamically.
    /// </summary>
    internal sealed class PointsGuideOverlay : MonoBehaviour
    {
        /// <summary>
        /// Fallback threat table keyed by BigNumbers field name, compared without regard to case.
        /// Cost is used when no live prefab matches. Tokens are substrings looked for inside live
        /// BudgetCost object names. Fields missing from this table get no threat badge.
        /// </summary>
        private static readonly Dictionary<string, (int Cost, string[] Tokens)> DefaultMonsterBudgets =
            new Dictionary<string, (int, string[])>(StringComparer.OrdinalIgnoreCase)
            {
                // Several fields share one token, such as the four Weeping fields or both BigSlap
                // fields, so they all resolve to the same live prefab cost.
                ["BarnacleBallScore"] = (7, new[] { "barnacle" }),
                ["BigSlapAgro"] = (12, new[] { "bigslap" }),
                ["BigSlapPeaceful"] = (12, new[] { "bigslap" }),
                ["EarScore"] = (6, new[] { "ear" }),
                ["FlickerScore"] = (12, new[] { "flicker" }),
                ["JelloScore"] = (3, new[] { "jello" }),
                ["KnifoScore"] = (6, new[] { "knifo" }),
                ["bombsScore"] = (8, new[] { "bomb" }),
                ["spiderScore"] = (7, new[] { "spider" }),
                ["larvaScore"] = (6, new[] { "larva" }),
                ["walloScore"] = (6, new[] { "wallo", "arms" }),
                ["mimeScore"] = (7, new[] { "mime" }),
                ["wormScore"] = (4, new[] { "worm" }),
                ["fireMonsterScore"] = (9, new[] { "fire" }),
                ["blackHoleBotScore"] = (9, new[] { "blackhole" }),
                ["snailSpawnerScore"] = (4, new[] { "snailspawner" }),
                ["streamerScore"] = (9, new[] { "streamer" }),
                ["harpoonerScore"] = (8, new[] { "harpoon" }),
                ["robotButton"] = (5, new[] { "button", "robot" }),

                ["dogScore"] = (7, new[] { "dog" }),
                ["camCreepScore"] = (5, new[] { "camcreep" }),
                ["eyeGuyScore"] = (3, new[] { "eyeguy" }),
                ["MouthScore"] = (3, new[] { "mouth" }),
                ["SlurperScore"] = (3, new[] { "slurper" }),
                ["SnatchoScore"] = (5, new[] { "snatcho" }),
                ["ToolkitWhiskScore"] = (5, new[] { "whisk" }),
                ["WeepingScoreIdle"] = (9, new[] { "weeping" }),
                ["WeepingScoreSuccuess"] = (9, new[] { "weeping" }),
                ["WeepingScoreFail"] = (9, new[] { "weeping" }),
                ["WeepingScoreCaptured"] = (9, new[] { "weeping" }),
                ["ZombieScore"] = (2, new[] { "zombe", "zombie", "snail" }),
                ["puffoScore"] = (5, new[] { "puffo" }),
            };

        /// <summary>
        /// The single overlay shared by the static Open and Close. It stays null until
        /// EnsureInstance has built the canvas.
        /// </summary>
        private static PointsGuideOverlay _instance;

        /// <summary>
        /// The dim backdrop that holds every other element, so toggling it shows or hides the whole
        /// overlay.
        /// </summary>
        private GameObject _root;
        private TMP_Text _titleText;
        private TMP_Text _closeText;
        private TMP_Text _contentText;
        /// <summary>
        /// Scroll view whose position Open resets to the top.
        /// </summary>
        private ScrollRect _scroll;

        /// <summary>
        /// Opens the points guide list.
        /// </summary>
        public static void Open()
        {
            // The UI is built once; later calls reuse the same canvas.
            EnsureInstance();

            // Stays null only if building the UI failed before the assignment at the end of
            // EnsureInstance.
            if (_instance == null)
                return;

            // Text is rebuilt before showing, so a day change since the last open is picked up.
            _instance.Populate();

            _instance._root.SetActive(true);
            _instance.enabled = true;
            // Moves the canvas to the end of its sibling list so it draws after its siblings.
            _instance.transform.SetAsLastSibling();
            // A value of 1 is the top of the list, matching the BottomToTop scrollbar direction.
            _instance._scroll.verticalNormalizedPosition = 1.0f;
        }

        /// <summary>
        /// Hides the backdrop and disables the component, which also stops Update from polling ESC
        /// until the next Open.
        /// </summary>
        public static void Close()
        {
            if (_instance != null)
            {
                if (_instance._root != null)
                    _instance._root.SetActive(false);
                _instance.enabled = false;
            }
        }

        /// <summary>
        /// Runs only while the component is enabled, which Open turns on and Close turns off.
        /// </summary>
        private void Update()
        {
            // ESC closes the overlay
            if (_root.activeSelf && Input.GetKeyDown(KeyCode.Escape))
                Close();
        }

        /// <summary>
        /// Builds the hierarchy canvas → backdrop → panel → title, close button, scroll view with
        /// content, and scrollbar. It attaches this component to the canvas and leaves everything
        /// hidden.
        /// </summary>
        private static void EnsureInstance()
        {
            if (_instance != null)
                return;

            var canvasGo = new GameObject("CWMod_PointsGuideCanvas", typeof(RectTransform));
            // Keeps the overlay alive across scene loads, so the static instance does not point at
            // a destroyed object.
            DontDestroyOnLoad(canvasGo);

            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order places this canvas above overlay canvases with lower orders.
            canvas.sortingOrder = 32500;

            canvasGo.AddComponent<GraphicRaycaster>();

            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // At 0.5 the scale blends width and height changes equally against the 1920x1080
            // reference.
            scaler.matchWidthOrHeight = 0.5f;

            // ---- Fullscreen dim backdrop ----
            var backdropGo = new GameObject("Backdrop", typeof(RectTransform));
            backdropGo.transform.SetParent(canvasGo.transform, false);

            var backdropRt = backdropGo.transform as RectTransform;
            // Zero offsets with full anchors stretch the backdrop over the whole screen.
            backdropRt.anchorMin = Vector2.zero;
            backdropRt.anchorMax = Vector2.one;
            backdropRt.offsetMin = Vector2.zero;
            backdropRt.offsetMax = Vector2.zero;

            // The image also takes raycasts, so clicks on the dimmed area do not reach UI
            // underneath. Clicking it does not close the overlay.
            var backdropImg = backdropGo.AddComponent<Image>();
            backdropImg.color = new Color(0f, 0f, 0f, 0.72f);

            // ---- Center Panel ----
            var panelGo = new GameObject("Panel", typeof(RectTransform));
            panelGo.transform.SetParent(backdropGo.transform, false);

            var panelRt = panelGo.transform as RectTransform;
            panelRt.anchorMin = new Vector2(0.5f, 0.5f);
            panelRt.anchorMax = new Vector2(0.5f, 0.5f);
            panelRt.pivot = new Vector2(0.5f, 0.5f);
            // Fixed 820x760 panel centred on screen; the canvas scaler resizes it with the screen.
            panelRt.sizeDelta = new Vector2(820, 760);

            var panelImg = panelGo.AddComponent<Image>();
            panelImg.sprite = SwitchSprites.Pill;
            panelImg.type = Image.Type.Sliced;
            panelImg.pixelsPerUnitMultiplier = 2.5f;
            panelImg.color = new Color(0.08f, 0.09f, 0.13f, 0.98f);

            // ---- Title ----
            var titleGo = new GameObject("Title", typeof(RectTransform));
            titleGo.transform.SetParent(panelGo.transform, false);

            var titleRt = titleGo.transform as RectTransform;
            titleRt.anchorMin = new Vector2(0, 1);
            titleRt.anchorMax = new Vector2(1, 1);
            titleRt.pivot = new Vector2(0.5f, 1);
            titleRt.anchoredPosition = new Vector2(0, -18);
            // With stretched horizontal anchors, a -140 width makes the title 140 units narrower
            // than the panel. This leaves room on the right for the close button.
            titleRt.sizeDelta = new Vector2(-140, 40);

            var title = titleGo.AddComponent<TextMeshProUGUI>();
            title.text = "MONSTER & ACTION FILMING POINTS GUIDE";
            title.fontSize = 24;
            title.fontStyle = FontStyles.Bold;
            title.alignment = TextAlignmentOptions.MidlineLeft;
            title.color = new Color(0.45f, 0.75f, 1f, 1f);

            // ---- Close Button ----
            var closeBtnGo = new GameObject("CloseBtn", typeof(RectTransform));
            closeBtnGo.transform.SetParent(panelGo.transform, false);

            var closeBtnRt = closeBtnGo.transform as RectTransform;
            closeBtnRt.anchorMin = new Vector2(1, 1);
            closeBtnRt.anchorMax = new Vector2(1, 1);
            closeBtnRt.pivot = new Vector2(1, 1);
            // Pinned to the top-right corner, 20 units in from the right edge and 18 down, level
            // with the title.
            closeBtnRt.anchoredPosition = new Vector2(-20, -18);
            closeBtnRt.sizeDelta = new Vector2(96, 36);

            var closeImg = closeBtnGo.AddComponent<Image>();
            closeImg.sprite = SwitchSprites.Pill;
            closeImg.type = Image.Type.Sliced;
            closeImg.color = new Color(0.75f, 0.22f, 0.22f, 1f);

            var closeBtn = closeBtnGo.AddComponent<Button>();
            closeBtn.targetGraphic = closeImg;
            // The button calls the same static Close as ESC.
            closeBtn.onClick.AddListener(Close);

            var closeTxtGo = new GameObject("Text", typeof(RectTransform));
            closeTxtGo.transform.SetParent(closeBtnGo.transform, false);

            var closeTxtRt = closeTxtGo.transform as RectTransform;
            closeTxtRt.anchorMin = Vector2.zero;
            closeTxtRt.anchorMax = Vector2.one;
            closeTxtRt.offsetMin = Vector2.zero;
            closeTxtRt.offsetMax = Vector2.zero;

            var closeText = closeTxtGo.AddComponent<TextMeshProUGUI>();
            closeText.text = "CLOSE";
            closeText.fontSize = 15;
            closeText.fontStyle = FontStyles.Bold;
            closeText.alignment = TextAlignmentOptions.Center;
            closeText.color = Color.white;

            // ---- ScrollView ----
            var scrollGo = new GameObject("Scroll", typeof(RectTransform));
            scrollGo.transform.SetParent(panelGo.transform, false);

            var scrollRt = scrollGo.transform as RectTransform;
            scrollRt.anchorMin = Vector2.zero;
            scrollRt.anchorMax = Vector2.one;
            scrollRt.offsetMin = new Vector2(24, 22);
            // The right inset of 42 leaves a gap for the scrollbar, which sits 18 to 32 units from
            // the edge. The top inset of 70 keeps the list below the title, which ends 58 units
            // down.
            scrollRt.offsetMax = new Vector2(-42, -70);

            var scrollImg = scrollGo.AddComponent<Image>();
            scrollImg.color = new Color(0f, 0f, 0f, 0.01f); // Invisible / raycast target
            scrollImg.raycastTarget = true;

            scrollGo.AddComponent<RectMask2D>(); // Masks content overflow

            // ---- Scroll Content ----
            var contentGo = new GameObject("Content", typeof(RectTransform));
            contentGo.transform.SetParent(scrollGo.transform, false);

            var contentRt = contentGo.transform as RectTransform;
            contentRt.anchorMin = new Vector2(0, 1);
            contentRt.anchorMax = new Vector2(1, 1);
            contentRt.pivot = new Vector2(0.5f, 1);
            contentRt.anchoredPosition = Vector2.zero;
            // Starting height only; Populate sets the real height from the text.
            contentRt.sizeDelta = new Vector2(0, 1400);

            var contentText = contentGo.AddComponent<TextMeshProUGUI>();
            contentText.fontSize = 19;
            contentText.color = new Color(0.94f, 0.96f, 0.99f, 1f);
            contentText.alignment = TextAlignmentOptions.TopLeft;
            // Wrapping makes long rows fold within the content width rather than run under the
            // mask.
            contentText.textWrappingMode = TextWrappingModes.Normal;
            contentText.raycastTarget = false;

            // ---- Scrollbar ----
            var scrollbarGo = new GameObject("Scrollbar", typeof(RectTransform));
            scrollbarGo.transform.SetParent(panelGo.transform, false);

            var scrollbarRt = scrollbarGo.transform as RectTransform;
            scrollbarRt.anchorMin = new Vector2(1, 0);
            scrollbarRt.anchorMax = new Vector2(1, 1);
            scrollbarRt.pivot = new Vector2(1, 0.5f);
            scrollbarRt.offsetMin = new Vector2(-32, 22);
            // Same vertical insets as the scroll view, so the track lines up with the visible
            // list.
            scrollbarRt.offsetMax = new Vector2(-18, -70);

            var scrollbarImg = scrollbarGo.AddComponent<Image>();
            scrollbarImg.sprite = SwitchSprites.Pill;
            scrollbarImg.type = Image.Type.Sliced;
            scrollbarImg.color = new Color(0.2f, 0.22f, 0.28f, 0.9f);

            var slidingAreaGo = new GameObject("SlidingArea", typeof(RectTransform));
            slidingAreaGo.transform.SetParent(scrollbarGo.transform, false);

            var slidingAreaRt = slidingAreaGo.transform as RectTransform;
            slidingAreaRt.anchorMin = Vector2.zero;
            slidingAreaRt.anchorMax = Vector2.one;
            slidingAreaRt.offsetMin = new Vector2(2, 2);
            slidingAreaRt.offsetMax = new Vector2(-2, -2);

            var handleGo = new GameObject("Handle", typeof(RectTransform));
            handleGo.transform.SetParent(slidingAreaGo.transform, false);

            var handleRt = handleGo.transform as RectTransform;
            handleRt.anchorMin = Vector2.zero;
            handleRt.anchorMax = Vector2.one;
            handleRt.offsetMin = Vector2.zero;
            handleRt.offsetMax = Vector2.zero;

            var handleImg = handleGo.AddComponent<Image>();
            handleImg.sprite = SwitchSprites.Pill;
            handleImg.type = Image.Type.Sliced;
            handleImg.color = new Color(0.45f, 0.72f, 1f, 0.95f);

            var scrollbar = scrollbarGo.AddComponent<Scrollbar>();
            // BottomToTop makes the handle's top position match a normalized scroll position of 1.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.handleRect = handleRt;
            scrollbar.targetGraphic = handleImg;

            var scrollRect = scrollGo.AddComponent<ScrollRect>();
            scrollRect.content = contentRt;
            // The scroll view is its own viewport, so the RectMask2D on it clips the content.
            scrollRect.viewport = scrollRt;
            scrollRect.verticalScrollbar = scrollbar;
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            // Clamped stops dragging past either end of the content.
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 45f;

            // ---- Instance Assignment & Hide ----
            var overlay = canvasGo.AddComponent<PointsGuideOverlay>();
            overlay._root = backdropGo;
            overlay._titleText = title;
            overlay._closeText = closeText;
            overlay._contentText = contentText;
            overlay._scroll = scrollRect;

            // Starts hidden and disabled; only Open shows it.
            backdropGo.SetActive(false);
            overlay.enabled = false;

            // Assigned last, so a failure earlier leaves _instance null and Open returns early.
            _instance = overlay;
        }

        /// <summary>
        /// Rebuilds the whole content string from live data and then resizes the content rect to
        /// fit it. It must run after EnsureInstance has set the text and scroll fields.
        /// </summary>
        private void Populate()
        {
            _titleText.text = ModLocale.Pick("MONSTER & ACTION FILMING POINTS GUIDE", "GUÍA DE PUNTOS Y AMENAZA DE MONSTRUOS", "СПРАВОЧНИК ОЧКОВ И УГРОЗЫ МОНСТРОВ");
            _closeText.text = ModLocale.Tr("CLOSE");

            // Without the asset there is nothing to read, so only a notice is shown.
            BigNumbers bigNumbers = SingletonAsset<BigNumbers>.Instance;
            if (bigNumbers == null)
            {
                _contentText.text = ModLocale.Pick("BigNumbers asset not loaded yet.", "Los datos de BigNumbers todavía no cargaron.", "Данные BigNumbers ещё не загружены.");
                return;
            }

            // Falls back to day 1 when there is no room data, for example outside a session.
            int currentDay = SurfaceNetworkHandler.RoomStats != null ? SurfaceNetworkHandler.RoomStats.CurrentDay : 1;
            // Gathered once per Populate and shared by every monster row.
            Dictionary<string, int> liveBudgets = CollectLiveMonsterBudgets();

            var monsterEntries = new List<(string FieldName, string PrettyName, float Score, int Budget)>();
            var actionEntries = new List<(string PrettyName, float Score)>();

            // Only public instance fields are read, so new float fields on BigNumbers show up
            // without code changes.
            var fields = typeof(BigNumbers).GetFields(BindingFlags.Public | BindingFlags.Instance);

            foreach (var field in fields)
            {
                // Non-float fields are skipped, as the cast to float below needs them to be
                // floats.
                if (field.FieldType != typeof(float))
                    continue;

                var name = field.Name;

                // Tuning values whose names contain these words are excluded, even when they also
                // contain Score.
                if (name.IndexOf("Factor", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Budget", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Wait", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Size", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;

                // Besides names containing Score, some fields are kept by other name fragments.
                // For example BigSlapAgro has no Score in its name but matches BigSlap.
                bool isScoreField = name.IndexOf("Score", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 name.IndexOf("BigSlap", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 name.IndexOf("robotButton", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 name.IndexOf("Bounus", StringComparison.OrdinalIgnoreCase) >= 0;

                if (!isScoreField)
                    continue;

                // Safe to cast because the field type was checked as float above.
                var score = (float)field.GetValue(bigNumbers)!;
                string pretty = PrettifyName(name);

                // Fields starting with player are listed as actions and get no threat cost.
                if (name.StartsWith("player", StringComparison.OrdinalIgnoreCase))
                {
                    actionEntries.Add((pretty, score));
                }
                else
                {
                    // The raw field name is stored alongside the prettified one.
                    monsterEntries.Add((name, pretty, score, ResolveMonsterBudget(name, liveBudgets)));
                }
            }

            // Highest score first in both lists. List.Sort is not stable, so rows with equal
            // scores may appear in any order.
            monsterEntries.Sort((a, b) => b.Score.CompareTo(a.Score));
            actionEntries.Sort((a, b) => b.Score.CompareTo(a.Score));

            // Spawn budgets per wave for the current day
            int wave1Budget = BigNumbers.GetMonsterBudgetForDayFirstWave(currentDay);
            int wave2Budget = BigNumbers.GetMonsterBudgetForSecondWave(currentDay);
            // These three day-based values appear only in the header line below.
            int maxThreatCost = BigNumbers.GetBiggestMonsterPurchaseForDay(currentDay);

            var sb = new StringBuilder(3072);

            sb.AppendLine("<color=#99C2FF>" + ModLocale.Pick(
                $"Values read live from BigNumbers (Estimated Views for Day {currentDay})",
                $"Valores leídos en vivo de BigNumbers (Vistas estimadas para Día {currentDay})",
                $"Данные напрямую из BigNumbers (Примерные просмотры для Дня {currentDay})") + "</color>");
            sb.AppendLine("<color=#FDE68A>" + ModLocale.Pick(
                $"Day {currentDay} Spawn Budget: Wave 1 = {wave1Budget} | Wave 2 = {wave2Budget} | Max Threat Cost = {maxThreatCost}",
                $"Presupuesto de monstruos (Día {currentDay}): Oleada 1 = {wave1Budget} | Oleada 2 = {wave2Budget} | Costo máx. = {maxThreatCost}",
                $"Бюджет монстров (День {currentDay}): Волна 1 = {wave1Budget} | Волна 2 = {wave2Budget} | Макс. угроза = {maxThreatCost}") + "</color>");
            sb.AppendLine("<color=#AAAAAA>" + ModLocale.Pick("Scroll with mouse wheel. Press ESC or CLOSE to exit.", "Desplazá con la rueda del mouse. Presioná ESC o CERRAR para salir.", "Прокручивайте колесом мыши. Нажмите ESC или ЗАКРЫТЬ для выхода.") + "</color>\n");

            // Fetched once and reused on every row.
            string viewsWord = ModLocale.Pick("views", "vistas", "просм.");

            sb.AppendLine("<color=#FFD166><b>" + ModLocale.Pick("--- MONSTERS (Base Score & Game Threat Cost) ---", "--- MONSTRUOS (Puntos base y Nivel de Amenaza) ---", "--- МОНСТРЫ (Очки и Уровень угрозы в игре) ---") + "</b></color>");
            foreach (var entry in monsterEntries)
            {
                var prettyName = entry.PrettyName;
                var score = entry.Score;
                int cost = entry.Budget;
                // The same score gives different views on different days, which is why currentDay
                // is passed.
                int views = BigNumbers.GetScoreToViews(score, currentDay);

                // Threat badge color (green low, yellow medium, orange high, red extreme)
                string threatBadge = FormatThreatBadge(cost);

                // The 0.# format drops a zero decimal: 12 shows as 12 pts and 12.5 as 12.5 pts.
                // The badge is empty for unknown costs.
                sb.AppendLine($"  • <b>{prettyName}</b>:  <color=#6EE7B7>{score:0.#} pts</color>  (~{BigNumbers.ViewsToString(views)} {viewsWord}){threatBadge}");
            }

            sb.AppendLine("\n<color=#FFD166><b>" + ModLocale.Pick("--- PLAYER & ITEM ACTIONS ---", "--- ACCIONES DE JUGADORES E ÍTEMS ---", "--- ДЕЙСТВИЯ ИГРОКОВ И ПРЕДМЕТОВ ---") + "</b></color>");
            foreach (var entry in actionEntries)
            {
                var prettyName = entry.PrettyName;
                var score = entry.Score;
                int views = BigNumbers.GetScoreToViews(score, currentDay);

                sb.AppendLine($"  • <b>{prettyName}</b>:  <color=#6EE7B7>{score:0.#} pts</color>  (~{BigNumbers.ViewsToString(views)} {viewsWord})");
            }

            // Must be set before GetPreferredValues, which measures this text.
            _contentText.text = sb.ToString();

            // Fit content height manually to the text preferred height
            var preferredSize = _contentText.GetPreferredValues(_contentText.text, 760f, 0f);
            // Measured at a width of 760, then 40 is added as bottom padding, with a floor of 700.
            // A preferred height of 1200 gives 1240; a preferred height of 500 gives 700.
            _contentText.rectTransform.sizeDelta = new Vector2(0, Mathf.Max(preferredSize.y + 40f, 700f));
        }

        /// <summary>
        /// Maps the current live Resources.FindObjectsOfTypeAll&lt;BudgetCost&gt;() prefabs to their budget cost.
        /// </summary>
        private static Dictionary<string, int> CollectLiveMonsterBudgets()
        {
            // Case-insensitive keys, matching the token search in ResolveMonsterBudget.
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects and loaded prefab assets, not
                // just objects in the scene.
                var budgets = Resources.FindObjectsOfTypeAll<BudgetCost>();
                foreach (var budget in budgets)
                {
                    // Components with no positive cost are left out, so they never replace a table
                    // fallback.
                    if (budget == null || budget.Cost <= 0)
                        continue;

                    // Removing the (Clone) suffix gives spawned copies the same key as their
                    // prefab. If several objects share a name, the first one found wins.
                    string name = budget.gameObject.name.Replace("(Clone)", "").Trim();
                    if (string.IsNullOrEmpty(name) || result.ContainsKey(name))
                        continue;

                    result[name] = budget.Cost;
                }
            }
            catch { }
            // Any exception is swallowed, so the result may be partial or empty. An empty result
            // makes every monster use its table cost.
            return result;
        }

        /// <summary>
        /// Resolves the game threat budget for a BigNumbers monster field — prefers the live
        /// prefab BudgetCost, then the hard-coded mapping, else -1 when unknown.
        /// </summary>
        private static int ResolveMonsterBudget(string fieldName, Dictionary<string, int> liveBudgets)
        {
            // A field missing from the table never gets a live lookup, even when a prefab with a
            // similar name exists.
            if (DefaultMonsterBudgets.TryGetValue(fieldName, out var def))
            {
                // Tokens are tried in the table's order, and the first live name that contains the
                // token wins, so a monster's own name is found before a broader token. Matching is
                // by substring, so a short token matches every prefab name that contains it.
                if (liveBudgets.Count > 0 && def.Tokens != null)
                {
                    // For walloScore, a live object named Arms with cost 6 would return 6 through
                    // the arms token.
                    for (int i = 0; i < def.Tokens.Length; i++)
                        foreach (var kvp in liveBudgets)
                            if (kvp.Key.IndexOf(def.Tokens[i], StringComparison.OrdinalIgnoreCase) >= 0)
                                return kvp.Value;
                }

                // Reached when nothing is loaded or no live name contains a token.
                return def.Cost;
            }

            // -1 makes FormatThreatBadge return an empty badge.
            return -1;
        }

        /// <summary>
        /// Colored threat badge shown next to monster entries. Returns empty when unknown.
        /// </summary>
        private static string FormatThreatBadge(int cost)
        {
            // Zero or negative costs, including -1 for unknown fields, show no badge.
            if (cost <= 0)
                return string.Empty;

            string color;
            string word;
            // Bands: 1–3 Low, 4–6 Medium, 7–9 High, 10 and above Extreme. A cost of 6 is Medium
            // and 12 is Extreme.
            if (cost <= 3)
            {
                color = "#6EE7B7";
                word = ModLocale.Pick("Low", "Baja", "Низкая");
            }
            else if (cost <= 6)
            {
                color = "#FDE047";
                word = ModLocale.Pick("Medium", "Media", "Средняя");
            }
            else if (cost <= 9)
            {
                color = "#FB923C";
                word = ModLocale.Pick("High", "Alta", "Высокая");
            }
            else
            {
                color = "#F87171";
                word = ModLocale.Pick("Extreme", "Extrema", "Экстр.");
            }

            string label = ModLocale.Pick("Threat", "Amenaza", "Угроза");
            // The leading spaces separate the badge from the views text it is appended to.
            return $"   <color={color}>[{label}: {word} · {cost}]</color>";
        }

        private static string PrettifyName(string raw)
        {
            // Removes every Score in the name and turns Bounus into a spaced Bonus. For example,
            // fireMonsterScore becomes fireMonster before spacing.
            var clean = raw.Replace("Score", "").Replace("Bounus", " Bonus");
            var sb = new StringBuilder(clean.Length + 8);
            for (var i = 0; i < clean.Length; i++)
            {
                char c = clean[i];
                if (i == 0)
                {
                    sb.Append(char.ToUpperInvariant(c));
                }
                else
                {
                    // A space goes before an upper-case letter that follows a lower-case letter,
                    // so fireMonster becomes Fire Monster. A run of capitals stays together, and
                    // an existing space is not doubled.
                    if (char.IsUpper(c) && clean[i - 1] != ' ' && !char.IsUpper(clean[i - 1]))
                        sb.Append(' ');
                    sb.Append(c);
                }
            }
            // Trim removes spaces left at either end, such as the one added before Bonus when the
            // name starts with Bounus.
            return sb.ToString().Trim();
        }
    }
}
