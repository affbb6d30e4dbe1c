// A plain stand-in for Unity, the host's own part (not Unity's API): reading the UI off the screen and
// clicking it, with the rules a click follows in Unity (an EventSystem, a GraphicRaycaster on the canvas,
// active, interactable, no blocking CanvasGroup). Written from the game's calls, not from Unity's source.
// The rest of Host (frames, keys, scenes) is in another file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static partial class Host
    {
        /// <summary>Clicks the button labelled <paramref name="label"/> (rich-text tags stripped) if a
        /// click could reach it, then runs the frame; of several, the one on the highest-sorting canvas.</summary>
        public static bool Click(string label)
        {
            var button = FindClickable<Button>(label);
            if (button == null) return false;
            try { button.onClick.Invoke(); }
            catch (Exception e) { Debug.LogException(e, button); }
            // The EventSystem handles a click within a frame; its effects show once that frame ends.
            Engine.Frame();
            return true;
        }

        /// <summary>Sets the slider whose row label is <paramref name="label"/>; the slider clamps the
        /// value and raises onValueChanged if it changed.</summary>
        public static bool Slide(string label, float value)
        {
            var slider = FindClickable<Slider>(label);
            if (slider == null) return false;
            try { slider.value = value; }
            catch (Exception e) { Debug.LogException(e, slider); }
            // The EventSystem handles a click within a frame; its effects show once that frame ends.
            Engine.Frame();
            return true;
        }

        /// <summary>Sets the toggle labelled <paramref name="label"/>; raises onValueChanged if it changed.</summary>
        public static bool SetToggle(string label, bool on)
        {
            var toggle = FindClickable<Toggle>(label);
            if (toggle == null) return false;
            try { toggle.isOn = on; }
            catch (Exception e) { Debug.LogException(e, toggle); }
            // The EventSystem handles a click within a frame; its effects show once that frame ends.
            Engine.Frame();
            return true;
        }

        /// <summary>The text of every visible Text, top canvas first, then in hierarchy order. Labels of
        /// controls are marked: "[Button] Play", "[Button, not clickable] Play", "[Toggle on] Invert",
        /// "[Slider 0.75] Volume".</summary>
        public static List<string> ScreenLines()
        {
            var labels = new Dictionary<Text, Selectable>();
            foreach (var s in Engine.FindAll<Selectable>())
                foreach (var t in LabelTexts(s))
                    if (!labels.ContainsKey(t)) labels[t] = s;

            var roots = Engine.FindAll<Canvas>().Where(c => RootCanvas(c.transform) == c)
                .OrderByDescending(c => c.sortingOrder).ToList();
            var lines = new List<string>();
            foreach (var root in roots) CollectLines(root.transform, labels, lines);
            return lines;
        }

        // ------------------------------------------------------------------ reading

        private static readonly Regex RichTextTag =
            new Regex(@"</?(?:b|i|size|color|material|quad)\b[^>]*>", RegexOptions.IgnoreCase);

        /// <summary>What a Text shows: rich-text tags stripped when it supports them, trimmed.</summary>
        internal static string Shown(Text text)
        {
            var s = text.text ?? "";
            if (text.supportRichText) s = RichTextTag.Replace(s, "");
            return s.Trim();
        }

        private static void CollectLines(Transform t, Dictionary<Text, Selectable> labels, List<string> lines)
        {
            if (!t.gameObject.activeInHierarchy) return;
            foreach (var text in t.GetComponents<Text>())
            {
                if (!Visible(text)) continue;
                var shown = Shown(text);
                lines.Add(labels.TryGetValue(text, out var s) ? Mark(s) + " " + shown : shown);
            }
            foreach (Transform child in t) CollectLines(child, labels, lines);
        }

        private static bool Visible(Text text)
            => text.isActiveAndEnabled && CanvasesEnabled(text.transform) && Shown(text).Length > 0
               && text.color.a > 0f && GroupAlpha(text.transform) > 0f;

        private static string Mark(Selectable s)
        {
            string blocked = Clickable(s) ? "" : ", not clickable";
            switch (s)
            {
                case Button _: return $"[Button{blocked}]";
                case Toggle toggle: return $"[Toggle {(toggle.isOn ? "on" : "off")}{blocked}]";
                case Slider slider: return $"[Slider {slider.value.ToString("0.###", CultureInfo.InvariantCulture)}{blocked}]";
                default: return $"[{s.GetType().Name}{blocked}]";
            }
        }

        /// <summary>The Texts that name a control: those on it and under it (a button's or a toggle's
        /// label); for a slider also the nearest Text before it in its row, as UIKit lays it out.</summary>
        private static List<Text> LabelTexts(Selectable s)
        {
            var texts = new List<Text>(s.GetComponentsInChildren<Text>());
            var parent = s.transform.parent;
            if (s is Slider && parent != null)
            {
                int i = 0;
                while (i < parent.childCount && parent.GetChild(i) != s.transform) i++;
                for (i--; i >= 0; i--)
                {
                    var sibling = parent.GetChild(i);
                    if (!sibling.gameObject.activeSelf) continue;
                    var text = sibling.GetComponent<Text>();
                    if (text == null) continue;
                    texts.Add(text);
                    break;
                }
            }
            return texts;
        }

        // ------------------------------------------------------------------ clicking

        private static T FindClickable<T>(string label) where T : Selectable
        {
            label = (label ?? "").Trim();
            T best = null;
            int bestOrder = 0;
            foreach (var s in Engine.FindAll<T>())
            {
                if (!LabelTexts(s).Any(t => Shown(t) == label) || !Clickable(s)) continue;
                int order = RootCanvas(s.transform).sortingOrder;
                if (best == null || order > bestOrder)
                {
                    best = s;
                    bestOrder = order;
                }
            }
            return best;
        }

        /// <summary>Whether a pointer click would reach <paramref name="s"/> in Unity (occlusion by
        /// other graphics aside: there is no layout to hit-test).</summary>
        internal static bool Clickable(Selectable s)
        {
            if (!Engine.FindAll<EventSystem>().Any(e => e.isActiveAndEnabled)) return false;
            if (!s.isActiveAndEnabled || !s.interactable) return false;
            for (var t = s.transform; t != null; t = t.parent)
                foreach (var group in t.GetComponents<CanvasGroup>())
                    if (group.enabled && !group.interactable) return false;
            var canvas = s.GetComponentInParent<Canvas>();
            if (canvas == null || !CanvasesEnabled(s.transform)) return false;
            var raycaster = canvas.GetComponent<GraphicRaycaster>();
            if (raycaster == null || !raycaster.enabled) return false;
            // The ray hits a graphic and the click goes up to the control: something on or under it
            // must be a raycast target under no group that lets rays through.
            return s.GetComponentsInChildren<Graphic>().Any(g => g.enabled && g.raycastTarget && BlocksRaycasts(g.transform));
        }

        // ------------------------------------------------------------------ canvases and groups

        private static Canvas RootCanvas(Transform t)
        {
            Canvas root = null;
            for (; t != null; t = t.parent)
            {
                var c = t.GetComponent<Canvas>();
                if (c != null) root = c;
            }
            return root;
        }

        /// <summary>Under at least one canvas, and every canvas above is enabled.</summary>
        private static bool CanvasesEnabled(Transform t)
        {
            bool any = false;
            for (; t != null; t = t.parent)
                foreach (var c in t.GetComponents<Canvas>())
                {
                    if (!c.enabled) return false;
                    any = true;
                }
            return any;
        }

        private static float GroupAlpha(Transform t)
        {
            float alpha = 1f;
            for (; t != null; t = t.parent)
                foreach (var group in t.GetComponents<CanvasGroup>())
                    if (group.enabled) alpha *= group.alpha;
            return alpha;
        }

        private static bool BlocksRaycasts(Transform t)
        {
            for (; t != null; t = t.parent)
                foreach (var group in t.GetComponents<CanvasGroup>())
                    if (group.enabled && !group.blocksRaycasts) return false;
            return true;
        }
    }
}
