/*
 * Stand-in for the game's immediate-mode drawing (Verse.Widgets and Text), not the game: it draws
 * nothing, records each label and checkbox drawn with its rect, and takes one mouse click at a point,
 * which the first button, invisible button or checkbox under it takes, and one mouse wheel turn, which
 * scrolls the first scroll view under it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Verse
{
    public enum GameFont
    {
        Tiny,
        Small,
        Medium
    }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
        public static TextAnchor Anchor = TextAnchor.UpperLeft;
        public static bool WordWrap = true;
    }

    /// <summary>One thing drawn: a label (Text) or a checkbox (Checked), its rect in window coordinates.</summary>
    public class DrawnItem
    {
        public Rect Rect;
        public string Text;
        public bool? Checked;

        /// <summary>The outer rect of the scroll view the item is drawn in, or of the whole screen.</summary>
        public Rect View;
    }

    public static class Widgets
    {
        public static readonly List<DrawnItem> Drawn = new List<DrawnItem>();

        /// <summary>A pending mouse click in window coordinates.</summary>
        public static Vector2? Click;

        /// <summary>A pending turn of the mouse wheel, one notch down, at a point in window coordinates.</summary>
        public static Vector2? Wheel;

        private static Vector2 offset = Vector2.zero;
        private static Rect clip = new Rect(-1e6f, -1e6f, 2e6f, 2e6f);
        private static readonly Stack<KeyValuePair<Vector2, Rect>> scrollViews = new Stack<KeyValuePair<Vector2, Rect>>();

        private static Rect ToWindow(Rect rect) => new Rect(rect.x + offset.x, rect.y + offset.y, rect.width, rect.height);

        private static void Record(Rect rect, string text, bool? isChecked)
        {
            Rect windowRect = ToWindow(rect);
            if (windowRect.Overlaps(clip))
            {
                Drawn.Add(new DrawnItem { Rect = windowRect, Text = text, Checked = isChecked, View = clip });
            }
        }

        private static bool Under(Rect rect, Vector2 point) => clip.Contains(point) && ToWindow(rect).Contains(point);

        private static bool Clicked(Rect rect)
        {
            if (Click is Vector2 point && Under(rect, point))
            {
                Click = null;
                return true;
            }

            return false;
        }

        public static void Label(Rect rect, string label)
        {
            Record(rect, label, null);
        }

        public static bool ButtonText(Rect rect, string label)
        {
            Record(rect, label, null);
            return Clicked(rect);
        }

        public static bool ButtonInvisible(Rect rect) => Clicked(rect);

        public static void Checkbox(Vector2 topLeft, ref bool checkOn, float size, bool disabled, bool paintable)
        {
            Rect rect = new Rect(topLeft.x, topLeft.y, size, size);
            if (!disabled && Clicked(rect))
            {
                checkOn = !checkOn;
            }

            Record(rect, null, checkOn);
        }

        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect)
        {
            scrollViews.Push(new KeyValuePair<Vector2, Rect>(offset, clip));
            if (Wheel is Vector2 point && Under(outRect, point))
            {
                // One notch scrolls 60 px.
                scrollPosition.y += 60f;
                Wheel = null;
            }

            // Never past either end of the content, as it stands this frame.
            scrollPosition.y = Mathf.Max(0f, Mathf.Min(scrollPosition.y, viewRect.height - outRect.height));

            clip = ToWindow(outRect);
            offset = new Vector2(clip.x - scrollPosition.x, clip.y - scrollPosition.y);
        }

        public static void EndScrollView()
        {
            KeyValuePair<Vector2, Rect> outer = scrollViews.Pop();
            offset = outer.Key;
            clip = outer.Value;
        }

        public static void DrawMenuSection(Rect rect)
        {
        }

        public static void DrawBoxSolid(Rect rect, Color color)
        {
        }

        public static void DefIcon(Rect rect, Def def, ThingDef stuffDef, float scale, Def thingStyleDef, bool drawPlaceholder, Color? color, object material)
        {
        }
    }
}
