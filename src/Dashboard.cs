/*
 * Shows a single text line on the HUD by cloning the game's lowest control tip line once and
 * placing the copy just below it; the clone is cached in label. Show builds the line on first use,
 * reactivates it if it was hidden, and writes text only when it differs from the last text
 * written, which is tracked in shown. Hide deactivates the line and clears shown so the next Show
 * writes the text again.
 */
using TMPro;
using UnityEngine;

namespace LethalBikesAndCarts
{
    /// <summary>
    /// A one-line readout on the HUD, cloned from the game's lowest control tip line and
    /// placed just below it.
    /// </summary>
    internal static class Dashboard
    {
        private static TextMeshProUGUI label;
        /// <summary>
        /// Last text written. It is emptied whenever the line is hidden or rebuilt, so the next
        /// Show always writes.
        /// </summary>
        private static string shown = "";

        /// <summary>Shows or updates the readout; the text is only set when it changes.</summary>
        public static void Show(string text)
        {
            TextMeshProUGUI line = Get();
            if (line == null)
            {
                return;
            }
            if (!line.gameObject.activeSelf)
            {
                line.gameObject.SetActive(true);  // shown again if something hid it
            }
            if (text == shown)
            {
                return;
            }
            shown = text;
            line.text = text;
        }

        /// <summary>Hides the readout until the next Show.</summary>
        public static void Hide()
        {
            // Does nothing until Show has built the line.
            if (label == null || !label.gameObject.activeSelf)
            {
                return;
            }
            label.gameObject.SetActive(false);
            shown = "";
        }

        /// <summary>The dashboard's own line, cloned once from the HUD's lowest control tip line. Null if the HUD is not up.</summary>
        private static TextMeshProUGUI Get()
        {
            if (label != null)
            {
                return label;
            }
            HUDManager hud = HUDManager.Instance;
            if (hud == null || hud.controlTipLines == null || hud.controlTipLines.Length == 0)
            {
                return null;
            }
            // The clone sits below the lowest tip line, spaced by the distance between
            // the first two lines.
            TextMeshProUGUI[] lines = hud.controlTipLines;
            TextMeshProUGUI bottom = lines[lines.Length - 1];
            if (bottom == null)
            {
                return null;
            }
            GameObject clone = UnityEngine.Object.Instantiate(bottom.gameObject, bottom.transform.parent);
            clone.name = "LethalBikesAndCartsDashboard";
            TextMeshProUGUI text = clone.GetComponent<TextMeshProUGUI>();
            RectTransform rect = (RectTransform)clone.transform;
            RectTransform anchor = (RectTransform)bottom.transform;
            float spacing = anchor.rect.height;  // distance the game puts between its own lines
            // For example, first two lines at y -10 and -30 give a spacing of 20. With only one
            // line, the bottom line's own height is used instead.
            if (lines.Length > 1 && lines[0] != null)
            {
                spacing = Mathf.Abs(((RectTransform)lines[0].transform).anchoredPosition.y
                    - ((RectTransform)lines[1].transform).anchoredPosition.y);
            }
            if (spacing < 4f)
            {
                spacing = 20f;  // fallback when the lines sit too close together
            }
            // Bottom edge in anchored space. A line at y -50 with height 20 and pivot 0.5 has its
            // bottom at -60, so with spacing 20 the clone's top goes to -72.
            float bottomEdge = anchor.anchoredPosition.y - anchor.rect.height * anchor.pivot.y;
            // A pivot at the top makes the anchored position mark the clone's top edge, so the
            // text grows downward.
            rect.pivot = new Vector2(anchor.pivot.x, 1f);
            rect.anchoredPosition = new Vector2(anchor.anchoredPosition.x, bottomEdge - spacing * 0.6f);  // 0.6 of a line spacing below that line's bottom edge
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Overflow;
            text.richText = true;
            // Keeps the line's horizontal alignment and aligns to the top.
            text.alignment = (bottom.alignment & (TextAlignmentOptions)0xFF) | (TextAlignmentOptions)VerticalAlignmentOptions.Top;
            text.text = "";
            // Cached only after setup, so a missing HUD leaves label null and the next call tries
            // again.
            label = text;
            shown = "";
            return label;
        }
    }
}
