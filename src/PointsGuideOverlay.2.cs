/*
 * Builds a single screen-space popup, only once and on first use, that lists scoring values read
 * at runtime from the BigNumbers asset. Each value also shows its estimated views for the current
 * day. Open calls EnsureInstance to create the canvas, backdrop, panel, close button, masked
 * scroll view and scrollbar. It then calls Populate, which rebuilds the text and the content
 * height every time the popup is shown. The static _instance and its _root, _contentText and
 * _scroll fields are filled once at creation and shared by Open, Close, Update and Populate. The
 * CLOSE button, the Escape key in Update, and direct calls all go through Close, which hides the
 * backdrop and disables the component.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CW_NativeOptionsAudioVideo
{
    internal sealed class PointsGuideOverlay : MonoBehaviour
    {
        /// <summary>
        /// The one overlay, null until EnsureInstance first runs; its canvas is marked
        /// DontDestroyOnLoad so the same hierarchy is reused across scene loads.
        /// </summary>
        private static PointsGuideOverlay _instance;
        /// <summary>
        /// The backdrop's active state is the popup's visibility; the canvas object that carries
        /// this component stays active the whole time.
        /// </summary>
        private GameObject _root;
        private TMP_Text _contentText;
        private ScrollRect _scroll;

        public static void Open()
        {
            EnsureInstance();
            if (_instance == null) return;
            // Populate runs on every open, before activation, so the list reflects the current
            // BigNumbers values and day rather than those from the last time it was shown.
            _instance.Populate();
            _instance._root.SetActive(true);
            // The component starts disabled and is enabled only while shown, so Update checks for
            // Escape only while the popup is open.
            _instance.enabled = true;
            _instance.transform.SetAsLastSibling();
            // Arrancar arriba (lectura natural de menú).
            _instance._scroll.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// Does nothing before the first Open; otherwise it only hides and disables, leaving the
        /// hierarchy in place for the next Open to reuse.
        /// </summary>
        public static void Close()
        {
            if (_instance != null)
            {
                if (_instance._root != null) _instance._root.SetActive(false);
                _instance.enabled = false;
            }
        }

        private void Update()
        {
            if (_root.activeSelf && Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        /// <summary>
        /// Construye el popup con un ScrollRect nativo de Unity: el Viewport (RectMask2D)
        /// recorta el contenido, rueda del ratón y arrastre scrollean de forma nativa, y la
        /// barra derecha muestra dónde estás.
        /// Estructura:
        ///   CWMod_PointsGuideCanvas (Canvas + CanvasScaler + GraphicRaycaster)
        ///   └ Backdrop (velo semitransparente)
        ///      └ Panel (pill, 820x760, clic traga)
        ///         ├ Title "MONSTER & ACTION FILMING POINTS GUIDE"
        ///         ├ CloseBtn (pill roja con "CLOSE")
        ///         ├ Scroll (Image + RectMask2D + ScrollRect, vertical)
        ///         │   └ Content (TextMeshProUGUI, anclado arriba, ancho completo)
        ///         └ Scrollbar vertical (métrica de avance a la derecha)
        /// </summary>
        private static void EnsureInstance()
        {
            if (_instance != null) return;

            var canvasGo = new GameObject("CWMod_PointsGuideCanvas", typeof(RectTransform));
            DontDestroyOnLoad(canvasGo);
            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A very high sorting order draws this overlay above screen-space canvases that use
            // lower orders.
            canvas.sortingOrder = 32500;
            canvasGo.AddComponent<GraphicRaycaster>();
            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A weight of 0.5 blends width and height matching against the 1920x1080 reference, so
            // the 820x760 panel scales with the screen.
            scaler.matchWidthOrHeight = 0.5f;

            // Backdrop (velo)
            var backdropGo = new GameObject("Backdrop", typeof(RectTransform));
            backdropGo.transform.SetParent(canvasGo.transform, false);
            var backdropRt = (RectTransform)backdropGo.transform;
            backdropRt.anchorMin = Vector2.zero; backdropRt.anchorMax = Vector2.one;
            backdropRt.offsetMin = Vector2.zero; backdropRt.offsetMax = Vector2.zero;
            var veilImg = backdropGo.AddComponent<Image>();
            // The full-screen veil is an Image, which is a raycast target by default, so clicks on
            // it are caught by the popup instead of reaching the UI behind it.
            veilImg.color = new Color(0f, 0f, 0f, 0.72f);

            // Panel
            var panelGo = new GameObject("Panel", typeof(RectTransform));
            panelGo.transform.SetParent(backdropGo.transform, false);
            var panelRt = (RectTransform)panelGo.transform;
            panelRt.anchorMin = new Vector2(0.5f, 0.5f);
            panelRt.anchorMax = new Vector2(0.5f, 0.5f);
            panelRt.pivot = new Vector2(0.5f, 0.5f);
            // El ScrollRect nativo se encarga de la navegación (no hace falta partir la guía
            // en varios popups).
            panelRt.sizeDelta = new Vector2(820, 760);
            var panelImg = panelGo.AddComponent<Image>();
            panelImg.sprite = SwitchSprites.Pill;
            panelImg.type = Image.Type.Sliced;
            // Only the panel raises this multiplier, which draws its sliced corners smaller than
            // those of the button and scrollbar, which keep the default.
            panelImg.pixelsPerUnitMultiplier = 2.5f;
            panelImg.color = new Color(0.08f, 0.09f, 0.13f, 0.98f);

            // Title
            var titleGo = new GameObject("Title", typeof(RectTransform));
            titleGo.transform.SetParent(panelGo.transform, false);
            var titleRt = (RectTransform)titleGo.transform;
            titleRt.anchorMin = new Vector2(0, 1);
            titleRt.anchorMax = new Vector2(1, 1);
            titleRt.pivot = new Vector2(0.5f, 1);
            titleRt.anchoredPosition = new Vector2(0, -18);
            // With stretched horizontal anchors, a sizeDelta.x of -140 makes the title 140 units
            // narrower than the panel: on 820 that is 680 wide, inset 70 on each side, with its
            // top 18 below the panel top.
            titleRt.sizeDelta = new Vector2(-140, 40);
            var titleText = titleGo.AddComponent<TextMeshProUGUI>();
            titleText.text = "MONSTER & ACTION FILMING POINTS GUIDE";
            titleText.fontSize = 24;
            titleText.fontStyle = FontStyles.Bold;
            titleText.alignment = TextAlignmentOptions.MidlineLeft;
            titleText.color = new Color(0.45f, 0.75f, 1f, 1f);

            // Close button
            var closeBtnGo = new GameObject("CloseBtn", typeof(RectTransform));
            closeBtnGo.transform.SetParent(panelGo.transform, false);
            var closeRt = (RectTransform)closeBtnGo.transform;
            closeRt.anchorMin = new Vector2(1, 1);
            closeRt.anchorMax = new Vector2(1, 1);
            closeRt.pivot = new Vector2(1, 1);
            closeRt.anchoredPosition = new Vector2(-20, -18);
            // With a top-right pivot, the button spans 20 to 116 units in from the right edge and
            // 18 to 54 units down from the top.
            closeRt.sizeDelta = new Vector2(96, 36);
            var closeImg = closeBtnGo.AddComponent<Image>();
            closeImg.sprite = SwitchSprites.Pill;
            closeImg.type = Image.Type.Sliced;
            closeImg.color = new Color(0.75f, 0.22f, 0.22f, 1f);
            var closeBtn = closeBtnGo.AddComponent<Button>();
            closeBtn.targetGraphic = closeImg;
            // Close is static, so the listener needs no reference to the instance.
            closeBtn.onClick.AddListener(Close);

            var closeTextGo = new GameObject("Text", typeof(RectTransform));
            closeTextGo.transform.SetParent(closeBtnGo.transform, false);
            var closeTextRt = (RectTransform)closeTextGo.transform;
            closeTextRt.anchorMin = Vector2.zero; closeTextRt.anchorMax = Vector2.one;
            closeTextRt.offsetMin = Vector2.zero; closeTextRt.offsetMax = Vector2.zero;
            var closeText = closeTextGo.AddComponent<TextMeshProUGUI>();
            closeText.text = "CLOSE";
            closeText.fontSize = 15;
            closeText.fontStyle = FontStyles.Bold;
            closeText.alignment = TextAlignmentOptions.Center;
            closeText.color = Color.white;

            // --- Scroll ---------------------------------------------------------------
            // Contenedor con imagen + RectMask2D (recorte) + ScrollRect (desplazamiento
            // nativo: rueda/arrastre).
            const float sidePad = 24f;
            const float barPad = 18f;
            const float barWidth = 14f;
            // The button ends 54 units below the top (18 + 36) and the title ends at 58 (18 + 40),
            // so 70 starts the scroll area below both.
            float topPad = 70f;   // bajo el botón de cerrar
            float bottomPad = 22f;

            var scrollGo = new GameObject("Scroll", typeof(RectTransform));
            scrollGo.transform.SetParent(panelGo.transform, false);
            var scrollRt = (RectTransform)scrollGo.transform;
            scrollRt.anchorMin = Vector2.zero; scrollRt.anchorMax = Vector2.one;
            // Deja hueco a la derecha para la barra de scroll vertical.
            scrollRt.offsetMin = new Vector2(sidePad, bottomPad);
            // The right inset is 24 + 14 + 4 = 42, so the viewport is 820 - 24 - 42 = 754 wide and
            // 760 - 22 - 70 = 668 high. This leaves a 10-unit gap before the scrollbar, which
            // starts 32 in from the right.
            scrollRt.offsetMax = new Vector2(-(sidePad + barWidth + 4f), -topPad);
            var scrollImg = scrollGo.AddComponent<Image>();
            // Casi transparente pero con alpha > 0 para que reciba rueda/arrastre.
            scrollImg.color = new Color(0f, 0f, 0f, 0.01f);
            scrollImg.raycastTarget = true;
            // RectMask2D = recorte por rectángulo, sin stencil: funciona sobre UI de juego.
            scrollGo.AddComponent<RectMask2D>();

            // Contenido (el ScrollRect mueve su anchoredPosition).
            // Ancla arriba, ancho completo; sizeDelta.y = altura total del texto (se fija en
            // Populate). Moverlo hacia arriba (aumentar Y) revela lo que estaba debajo.
            var contentGo = new GameObject("Content", typeof(RectTransform));
            contentGo.transform.SetParent(scrollGo.transform, false);
            var contentRt = (RectTransform)contentGo.transform;
            contentRt.anchorMin = new Vector2(0f, 1f);
            contentRt.anchorMax = new Vector2(1f, 1f);
            contentRt.pivot = new Vector2(0.5f, 1f);          // pivote arriba => scroll sano
            contentRt.anchoredPosition = Vector2.zero;
            // This 1400 is only an initial height; Populate overwrites it after measuring the
            // text.
            contentRt.sizeDelta = new Vector2(0f, 1400f);     // altura final en Populate

            var contentText = contentGo.AddComponent<TextMeshProUGUI>();
            contentText.fontSize = 19;
            contentText.color = new Color(0.94f, 0.96f, 0.99f, 1f);
            contentText.alignment = TextAlignmentOptions.TopLeft;
            contentText.textWrappingMode = TextWrappingModes.Normal;
            contentText.raycastTarget = false; // que no robe la rueda del scroll

            // Barra de scroll vertical a la derecha (muestra dónde estás).
            var barGo = new GameObject("Scrollbar", typeof(RectTransform));
            barGo.transform.SetParent(panelGo.transform, false);
            var barRt = (RectTransform)barGo.transform;
            barRt.anchorMin = new Vector2(1f, 0f);
            barRt.anchorMax = new Vector2(1f, 1f);
            barRt.pivot = new Vector2(1f, 0.5f);
            // The bar runs from 32 to 18 units in from the panel's right edge, which makes it 14
            // wide, and uses the same top and bottom pads as the viewport so both line up
            // vertically.
            barRt.offsetMin = new Vector2(-(barPad + barWidth), bottomPad);
            barRt.offsetMax = new Vector2(-barPad, -topPad);
            var barImg = barGo.AddComponent<Image>();
            barImg.sprite = SwitchSprites.Pill;
            barImg.type = Image.Type.Sliced;
            barImg.color = new Color(0.20f, 0.22f, 0.28f, 0.90f);

            var slideGo = new GameObject("SlidingArea", typeof(RectTransform));
            slideGo.transform.SetParent(barGo.transform, false);
            var slideRt = (RectTransform)slideGo.transform;
            slideRt.anchorMin = Vector2.zero; slideRt.anchorMax = Vector2.one;
            // The 2-unit inset keeps the handle inside the track's rounded border.
            slideRt.offsetMin = new Vector2(2f, 2f); slideRt.offsetMax = new Vector2(-2f, -2f);

            var handleGo = new GameObject("Handle", typeof(RectTransform));
            handleGo.transform.SetParent(slideGo.transform, false);
            var handleRt = (RectTransform)handleGo.transform;
            handleRt.anchorMin = Vector2.zero; handleRt.anchorMax = Vector2.one;
            // These full-stretch anchors are only a starting point; the Scrollbar rewrites the
            // handle's anchors from its value and size.
            handleRt.offsetMin = Vector2.zero; handleRt.offsetMax = Vector2.zero;
            var handleImg = handleGo.AddComponent<Image>();
            handleImg.sprite = SwitchSprites.Pill;
            handleImg.type = Image.Type.Sliced;
            handleImg.color = new Color(0.45f, 0.72f, 1f, 0.95f);

            var scrollbar = barGo.AddComponent<Scrollbar>();
            scrollbar.direction = Scrollbar.Direction.BottomToTop; // 1 = arriba, 0 = abajo
            scrollbar.handleRect = handleRt;
            scrollbar.targetGraphic = handleImg;

            // ScrollRect nativo (en el contenedor enmascarado).
            var scrollRect = scrollGo.AddComponent<ScrollRect>();
            scrollRect.content = contentRt;
            scrollRect.viewport = scrollRt;
            scrollRect.verticalScrollbar = scrollbar;
            // Permanent keeps the bar visible even when the content fits.
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            // Clamped stops the content at either end with no elastic overshoot.
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            // A larger sensitivity moves the content further per mouse-wheel step.
            scrollRect.scrollSensitivity = 45f;

            // The component sits on the canvas object, not on the backdrop, so enabling or
            // disabling it only controls Update and never affects what is drawn.
            var inst = canvasGo.AddComponent<PointsGuideOverlay>();
            inst._root = backdropGo;
            inst._contentText = contentText;
            inst._scroll = scrollRect;

            // The overlay is created hidden and disabled; only Open makes it visible, and
            // _instance is assigned last, once every field has been filled.
            backdropGo.SetActive(false);
            inst.enabled = false;
            _instance = inst;
        }

        private void Populate()
        {
            // If the asset is missing, only a message is written and the content height keeps
            // whatever value it last had.
            var bn = Zorro.Core.SingletonAsset<BigNumbers>.Instance;
            if (bn == null) { _contentText.text = "BigNumbers asset not loaded yet."; return; }
            // Falls back to day 1 when no room stats exist, for example outside a running lobby.
            int day = SurfaceNetworkHandler.RoomStats != null ? SurfaceNetworkHandler.RoomStats.CurrentDay : 1;

            var monsterItems = new System.Collections.Generic.List<(string name, float score)>();
            var playerItems = new System.Collections.Generic.List<(string name, float score)>();

            // Only public instance fields are scanned; properties and non-public fields never show
            // up in the list.
            var fields = typeof(BigNumbers).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            foreach (var f in fields)
            {
                if (f.FieldType != typeof(float)) continue;
                string n = f.Name;
                // Exclusion runs before the score test, so a name containing both "Score" and,
                // say, "Factor" is dropped. All matching ignores case.
                if (n.IndexOf("Factor", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("Budget", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("Wait", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("Size", System.StringComparison.OrdinalIgnoreCase) >= 0) continue;

                // A field is kept only if its name contains one of these substrings, matched
                // case-insensitively and spelled exactly as written here.
                bool isScore = n.IndexOf("Score", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                               n.IndexOf("BigSlap", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                               n.IndexOf("robotButton", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                               n.IndexOf("Bounus", System.StringComparison.OrdinalIgnoreCase) >= 0;
                if (!isScore) continue;

                // The cast cannot fail, because only fields whose type is float get this far.
                float val = (float)f.GetValue(bn);
                string pretty = PrettifyName(n);
                // Names starting with "player" go to the second section; every other kept field is
                // listed under monsters.
                if (n.StartsWith("player", System.StringComparison.OrdinalIgnoreCase))
                    playerItems.Add((pretty, val));
                else
                    monsterItems.Add((pretty, val));
            }

            // Comparing b to a sorts both lists from highest to lowest score.
            monsterItems.Sort((a, b) => b.score.CompareTo(a.score));
            playerItems.Sort((a, b) => b.score.CompareTo(a.score));

            var sb = new System.Text.StringBuilder(2048);
            sb.AppendLine($"<color=#99C2FF>Values read live from BigNumbers (Estimated Views for Day {day})</color>");
            sb.AppendLine("<color=#AAAAAA>Scroll with mouse wheel. Press ESC or CLOSE to exit.</color>\n");

            sb.AppendLine("<color=#FFD166><b>--- MONSTERS (Base Score per clip) ---</b></color>");
            foreach (var (n, s) in monsterItems)
            {
                int v = BigNumbers.GetScoreToViews(s, day);
                // The format "0.#" prints at most one decimal, for example 12.5 as "12.5", 10.0 as
                // "10" and 3.14 as "3.1".
                sb.AppendLine($"  • <b>{n}</b>:  <color=#6EE7B7>{s:0.#} pts</color>  (~{BigNumbers.ViewsToString(v)} views)");
            }

            sb.AppendLine("\n<color=#FFD166><b>--- PLAYER & ITEM ACTIONS ---</b></color>");
            foreach (var (n, s) in playerItems)
            {
                int v = BigNumbers.GetScoreToViews(s, day);
                sb.AppendLine($"  • <b>{n}</b>:  <color=#6EE7B7>{s:0.#} pts</color>  (~{BigNumbers.ViewsToString(v)} views)");
            }

            _contentText.text = sb.ToString();

            // El ScrollRect nativo necesita saber la altura total del contenido: la fijamos a la
            // del texto preferido (con un ancho de referencia dentro del viewport).
            var preferred = _contentText.GetPreferredValues(_contentText.text, 760f, 0f);
            // Adds 40 units of padding with a minimum of 700, for example 1200 becomes 1240 and
            // 500 becomes 700. Since 700 exceeds the 668-unit viewport, there is always a little
            // scroll range.
            _contentText.rectTransform.sizeDelta = new Vector2(0f, Mathf.Max(preferred.y + 40f, 700f));
        }

        private static string PrettifyName(string raw)
        {
            // String.Replace is ordinal and case-sensitive, so a lowercase "score" stays in the
            // name even though the filter above ignored case.
            string without = raw.Replace("Score", "").Replace("Bounus", " Bonus");
            var sb = new System.Text.StringBuilder(without.Length + 8);
            // Upper-cases the first character and adds a space before each capital that follows a
            // lowercase letter or other non-space character. For example, "playerBigSlapScore"
            // becomes "playerBigSlap" and then "Player Big Slap", while runs of capitals stay
            // together.
            for (int i = 0; i < without.Length; i++)
            {
                char c = without[i];
                if (i == 0) sb.Append(char.ToUpperInvariant(c));
                else
                {
                    if (char.IsUpper(c) && without[i - 1] != ' ' && !char.IsUpper(without[i - 1]))
                        sb.Append(' ');
                    sb.Append(c);
                }
            }
            // Trim drops the leading space left when a name begins with "Bounus" and the trailing
            // space left when "Bounus" ends it.
            return sb.ToString().Trim();
        }
    }
}
