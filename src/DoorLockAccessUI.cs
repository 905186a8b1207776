/*
 * Draws a per-door access panel and writes the player's choices into that door's
 * DoorLockAccessSettings. DrawContents fetches the door's view state and settings and draws the
 * category buttons. Then, while holding a lock on the settings, it prunes and seeds the stored id
 * lists with EnsurePawnDefaults and draws the selected category with DrawDetailPanel. Each pawn
 * group is stored as a list of disabled thingIDNumbers, so any pawn whose id is absent is allowed;
 * visitors are two plain booleans instead. UI-only state such as the selected category and scroll
 * offsets lives in a static dictionary keyed by door id, and checkbox textures are found by
 * reflection when the class initializes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RimWorld;
using UnityEngine;
using Verse;

namespace DoorLockSystem
{
    /// <summary>
    /// RimWorld runs static constructors of classes with this attribute after content has loaded,
    /// so the texture fields below are resolved then, on the main thread.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class DoorLockAccessUI
    {
        /// <summary>
        /// The six groups shown in the left-hand list; the selected one decides which detail panel
        /// DrawDetailPanel draws.
        /// </summary>
        private enum DoorLockAccessFilterCategory
        {
            Colonists,
            Prisoners,
            Slaves,
            Visitors,
            Mechanoids,
            Animals
        }

        /// <summary>
        /// Summary of one group for its allow-all icon: no members allowed, some allowed, or every
        /// member allowed.
        /// </summary>
        private enum GroupSelectionState
        {
            None,
            Partial,
            All
        }

        /// <summary>
        /// Per-door UI state that is not part of DoorLockAccessSettings; it only remembers what the
        /// player was looking at.
        /// </summary>
        private sealed class DoorLockAccessViewState
        {
            /// <summary>
            /// Defaults to Colonists, the first enum value, so a newly opened door shows colonists.
            /// </summary>
            public DoorLockAccessFilterCategory SelectedCategory;
            /// <summary>
            /// Used by the adult section of whichever of colonists, prisoners or slaves is shown,
            /// so switching between those keeps the offset.
            /// </summary>
            public Vector2 AdultScrollPosition = Vector2.zero;
            /// <summary>
            /// Shared the same way as AdultScrollPosition, by the child sections of the three
            /// dual-section categories.
            /// </summary>
            public Vector2 ChildScrollPosition = Vector2.zero;
            /// <summary>
            /// Shared by the mechanoid and animal lists, which each use a single section.
            /// </summary>
            public Vector2 SingleScrollPosition = Vector2.zero;
        }

        /// <summary>
        /// Keyed by the door's thingIDNumber, or -1 when no door is given; entries are created on
        /// first access by GetViewState.
        /// </summary>
        private static readonly Dictionary<int, DoorLockAccessViewState> ViewStates =
            new Dictionary<int, DoorLockAccessViewState>();

        /// <summary>
        /// Looked up by field name on Widgets, then TexUI; null when neither has a matching
        /// Texture2D field.
        /// </summary>
        private static readonly Texture2D CheckboxOnTex =
            ResolveCheckboxTexture("CheckboxOnTex");
        private static readonly Texture2D CheckboxOffTex =
            ResolveCheckboxTexture("CheckboxOffTex");
        /// <summary>
        /// Tries three known field names in turn and then a name scan; if all of them give null,
        /// DrawStateIcon draws its own partial marker instead.
        /// </summary>
        private static readonly Texture2D CheckboxPartialTex =
            ResolveCheckboxTexture("CheckboxPartialTex") ??
            ResolveCheckboxTexture("CheckboxPartial") ??
            ResolveCheckboxTexture("CheckboxPartialHighlightTex") ??
            ResolveAnyPartialCheckboxTexture();

        /// <summary>
        /// Entry point for drawing the whole panel inside inRect; door may be null, in which case
        /// the lists are empty and the target label falls back to a translated placeholder.
        /// </summary>
        public static void DrawContents(Rect inRect, Building_Door door, bool showWindowTitle)
        {
            Rect contentRect = inRect;
            if (showWindowTitle)
            {
                // The title uses the medium font, and the font is set back to Small right after so
                // the rest of the panel and later IMGUI code draw at normal size.
                Text.Font = GameFont.Medium;
                Widgets.Label(
                    new Rect(inRect.x, inRect.y, inRect.width - 40f, 36f),
                    "DLS.DoorLockAccess".Translate());
                Text.Font = GameFont.Small;
                // 36 px for the title plus an 8 px gap pushes the info box and body down.
                contentRect.yMin += 44f;
            }

            DoorLockAccessViewState viewState = GetViewState(door);
            DoorLockAccessSettings settings = DoorLockUtility.GetOrCreateDoorLockSettings(door);
            Rect infoRect = new Rect(contentRect.x, contentRect.y, contentRect.width, 78f);
            Widgets.DrawMenuSection(infoRect);

            Rect innerInfoRect = infoRect.ContractedBy(12f);
            string targetLabel = door != null ? door.LabelShortCap : "DLS.None".Translate().ToString();
            Widgets.Label(
                new Rect(innerInfoRect.x, innerInfoRect.y, innerInfoRect.width, 24f),
                "DLS.DoorLockAccessTarget".Translate(targetLabel));
            Widgets.Label(
                new Rect(innerInfoRect.x, innerInfoRect.y + 30f, innerInfoRect.width, 40f),
                "DLS.DoorLockModeDirect".Translate());

            // The 90 px taken off the height is the 78 px info box plus the 12 px gap above the
            // body.
            Rect bodyRect = new Rect(
                contentRect.x,
                infoRect.yMax + 12f,
                contentRect.width,
                contentRect.height - 90f);
            // The category column is 34% of the body width, capped at 170 px; a 400 px body gives
            // 136 px, a 600 px body gives 170 px.
            float categoryListWidth = Mathf.Min(170f, bodyRect.width * 0.34f);
            Rect categoryListRect = new Rect(bodyRect.x, bodyRect.y, categoryListWidth, bodyRect.height);
            Rect detailRect = new Rect(
                categoryListRect.xMax + 12f,
                bodyRect.y,
                bodyRect.width - categoryListWidth - 12f,
                bodyRect.height);

            DrawFilterList(categoryListRect, viewState);

            // Holding the settings object as a lock makes the pruning below and any edits the
            // player makes this frame one step relative to any other code that locks the same
            // settings.
            lock (settings)
            {
                // Runs every frame before drawing so the lists shown and the stored ids agree with
                // the pawns currently on the map.
                EnsurePawnDefaults(settings, door?.Map);
                DrawDetailPanel(detailRect, viewState, settings, door?.Map);
            }
        }

        /// <summary>
        /// Returns the cached view state for the door, creating and storing a fresh one the first
        /// time a door id is seen.
        /// </summary>
        private static DoorLockAccessViewState GetViewState(Building_Door door)
        {
            int doorId = door?.thingIDNumber ?? -1;
            if (!ViewStates.TryGetValue(doorId, out DoorLockAccessViewState viewState))
            {
                viewState = new DoorLockAccessViewState();
                ViewStates[doorId] = viewState;
            }

            return viewState;
        }

        /// <summary>
        /// Draws the six category buttons, each 32 px tall on a 38 px stride under a 24 px heading;
        /// the last button ends 254 px below the inner top.
        /// </summary>
        private static void DrawFilterList(Rect rect, DoorLockAccessViewState state)
        {
            Widgets.DrawMenuSection(rect);
            Rect innerRect = rect.ContractedBy(12f);

            Widgets.Label(
                new Rect(innerRect.x, innerRect.y, innerRect.width, 24f),
                "DLS.DoorLockAccessFilterList".Translate());

            float y = innerRect.y + 32f;
            DrawFilterButton(
                new Rect(innerRect.x, y, innerRect.width, 32f),
                state,
                DoorLockAccessFilterCategory.Colonists,
                "DLS.DoorLockAccessFilterColonists");
            y += 38f;
            DrawFilterButton(
                new Rect(innerRect.x, y, innerRect.width, 32f),
                state,
                DoorLockAccessFilterCategory.Prisoners,
                "DLS.DoorLockAccessFilterPrisoners");
            y += 38f;
            DrawFilterButton(
                new Rect(innerRect.x, y, innerRect.width, 32f),
                state,
                DoorLockAccessFilterCategory.Slaves,
                "DLS.DoorLockAccessFilterSlaves");
            y += 38f;
            DrawFilterButton(
                new Rect(innerRect.x, y, innerRect.width, 32f),
                state,
                DoorLockAccessFilterCategory.Visitors,
                "DLS.DoorLockAccessFilterVisitors");
            y += 38f;
            DrawFilterButton(
                new Rect(innerRect.x, y, innerRect.width, 32f),
                state,
                DoorLockAccessFilterCategory.Mechanoids,
                "DLS.DoorLockAccessFilterMechanoids");
            y += 38f;
            DrawFilterButton(
                new Rect(innerRect.x, y, innerRect.width, 32f),
                state,
                DoorLockAccessFilterCategory.Animals,
                "DLS.DoorLockAccessFilterAnimals");
        }

        private static void DrawFilterButton(
            Rect rect,
            DoorLockAccessViewState state,
            DoorLockAccessFilterCategory category,
            string labelKey)
        {
            // The selected category is marked with a leading arrow so the player can see which
            // detail panel is open.
            string label = category == state.SelectedCategory ? "› " + labelKey.Translate() : labelKey.Translate();
            if (Widgets.ButtonText(rect, label))
            {
                // The choice is stored in the view state, so it persists while the panel is
                // redrawn and when the same door is opened again.
                state.SelectedCategory = category;
            }
        }

        /// <summary>
        /// Chooses the detail view for the selected category; pawn lists are rebuilt from the map
        /// on every call, so they follow spawns, deaths and status changes immediately.
        /// </summary>
        private static void DrawDetailPanel(
            Rect rect,
            DoorLockAccessViewState viewState,
            DoorLockAccessSettings settings,
            Map map)
        {
            Widgets.DrawMenuSection(rect);
            Rect innerRect = rect.ContractedBy(12f);

            switch (viewState.SelectedCategory)
            {
                case DoorLockAccessFilterCategory.Colonists:
                    // Colonists, prisoners and slaves each get an adult section and a child
                    // section, each backed by its own disabled-id list in the settings.
                    DrawDualPawnCategory(
                        innerRect,
                        GetColonists(map, false),
                        settings.DisabledColonistAdultIds,
                        "DLS.DoorLockAccessOptionColonistsAdult".Translate(),
                        ref viewState.AdultScrollPosition,
                        GetColonists(map, true),
                        settings.DisabledColonistChildIds,
                        "DLS.DoorLockAccessOptionColonistsChild".Translate(),
                        ref viewState.ChildScrollPosition);
                    break;
                case DoorLockAccessFilterCategory.Prisoners:
                    DrawDualPawnCategory(
                        innerRect,
                        GetPrisoners(map, false),
                        settings.DisabledPrisonerAdultIds,
                        "DLS.DoorLockAccessOptionPrisonersAdult".Translate(),
                        ref viewState.AdultScrollPosition,
                        GetPrisoners(map, true),
                        settings.DisabledPrisonerChildIds,
                        "DLS.DoorLockAccessOptionPrisonersChild".Translate(),
                        ref viewState.ChildScrollPosition);
                    break;
                case DoorLockAccessFilterCategory.Slaves:
                    DrawDualPawnCategory(
                        innerRect,
                        GetSlaves(map, false),
                        settings.DisabledSlaveAdultIds,
                        "DLS.DoorLockAccessOptionSlavesAdult".Translate(),
                        ref viewState.AdultScrollPosition,
                        GetSlaves(map, true),
                        settings.DisabledSlaveChildIds,
                        "DLS.DoorLockAccessOptionSlavesChild".Translate(),
                        ref viewState.ChildScrollPosition);
                    break;
                case DoorLockAccessFilterCategory.Visitors:
                    // Visitors are not listed per pawn; the panel only flips the two booleans on
                    // the settings.
                    DrawVisitorCategory(innerRect, settings);
                    break;
                case DoorLockAccessFilterCategory.Mechanoids:
                    DrawSinglePawnCategory(
                        innerRect,
                        GetColonyMechanoids(map),
                        settings.DisabledMechanoidIds,
                        "DLS.DoorLockAccessFilterMechanoids".Translate(),
                        ref viewState.SingleScrollPosition);
                    break;
                case DoorLockAccessFilterCategory.Animals:
                    DrawAnimalCategory(innerRect, viewState, settings, map);
                    break;
            }
        }

        /// <summary>
        /// Splits rect into two equal sections with a 12 px gap; for a 400 px tall rect each
        /// section is 194 px.
        /// </summary>
        private static void DrawDualPawnCategory(
            Rect rect,
            List<Pawn> adults,
            List<int> disabledAdultIds,
            string adultTitle,
            ref Vector2 adultScrollPosition,
            List<Pawn> children,
            List<int> disabledChildIds,
            string childTitle,
            ref Vector2 childScrollPosition)
        {
            float sectionSpacing = 12f;
            float sectionHeight = (rect.height - sectionSpacing) / 2f;
            Rect topRect = new Rect(rect.x, rect.y, rect.width, sectionHeight);
            Rect bottomRect = new Rect(
                rect.x,
                topRect.yMax + sectionSpacing,
                rect.width,
                sectionHeight);

            DrawPawnSection(topRect, adultTitle, adults, disabledAdultIds, ref adultScrollPosition);
            DrawPawnSection(bottomRect, childTitle, children, disabledChildIds, ref childScrollPosition);
        }

        private static void DrawAnimalCategory(
            Rect rect,
            DoorLockAccessViewState viewState,
            DoorLockAccessSettings settings,
            Map map)
        {
            DrawSinglePawnCategory(
                rect,
                GetColonyAnimals(map),
                settings.DisabledAnimalIds,
                "DLS.DoorLockAccessOptionAnimals".Translate(),
                ref viewState.SingleScrollPosition);
        }

        /// <summary>
        /// Same two-section layout as DrawDualPawnCategory, but each section is a single on/off
        /// toggle instead of a pawn list.
        /// </summary>
        private static void DrawVisitorCategory(Rect rect, DoorLockAccessSettings settings)
        {
            float sectionSpacing = 12f;
            float sectionHeight = (rect.height - sectionSpacing) / 2f;
            Rect topRect = new Rect(rect.x, rect.y, rect.width, sectionHeight);
            Rect bottomRect = new Rect(
                rect.x,
                topRect.yMax + sectionSpacing,
                rect.width,
                sectionHeight);

            DrawBooleanSection(
                topRect,
                "DLS.DoorLockAccessOptionVisitorsAdult".Translate(),
                ref settings.AllowVisitors);
            DrawBooleanSection(
                bottomRect,
                "DLS.DoorLockAccessOptionVisitorsChild".Translate(),
                ref settings.AllowVisitorChildren);
        }

        private static void DrawSinglePawnCategory(
            Rect rect,
            List<Pawn> pawns,
            List<int> disabledIds,
            string title,
            ref Vector2 scrollPosition)
        {
            DrawPawnSection(rect, title, pawns, disabledIds, ref scrollPosition);
        }

        /// <summary>
        /// Shows a boolean as an allow-all row whose icon is All when true and None when false; a
        /// click inverts the value through the ref, writing straight into the settings field.
        /// </summary>
        private static void DrawBooleanSection(Rect rect, string title, ref bool value)
        {
            Widgets.DrawMenuSection(rect);
            Rect innerRect = rect.ContractedBy(12f);

            DrawSectionHeader(
                new Rect(innerRect.x, innerRect.y, innerRect.width, 26f),
                title);

            GroupSelectionState masterState = value ? GroupSelectionState.All : GroupSelectionState.None;
            if (DrawMasterToggleRow(
                new Rect(innerRect.x, innerRect.y + 36f, innerRect.width, 34f),
                "全部允许",
                masterState))
            {
                value = !value;
            }
        }

        /// <summary>
        /// Draws one scrolling group: an allow-all row, then one checkbox row per pawn, each
        /// reading and writing the shared disabled-id list.
        /// </summary>
        private static void DrawPawnSection(
            Rect rect,
            string title,
            List<Pawn> pawns,
            List<int> disabledIds,
            ref Vector2 scrollPosition)
        {
            Widgets.DrawMenuSection(rect);
            Rect innerRect = rect.ContractedBy(12f);

            DrawSectionHeader(
                new Rect(innerRect.x, innerRect.y, innerRect.width, 26f),
                title);

            Rect viewRect = new Rect(
                innerRect.x,
                innerRect.y + 34f,
                innerRect.width,
                innerRect.height - 34f);
            // For three pawns this is 42 + 3 * 34 = 144 px: the master row and its 34 px stride,
            // rows at 34, 68 and 102 ending at 130, plus spare margin.
            float contentHeight = GetPawnSectionContentHeight(pawns.Count);
            // Content is 18 px narrower than the view to leave room for the vertical scrollbar.
            Rect scrollBody = new Rect(0f, 0f, viewRect.width - 18f, contentHeight);

            Widgets.BeginScrollView(viewRect, ref scrollPosition, scrollBody);

            float rowY = 0f;
            // Computed before any row is drawn, so the master icon reflects the list as it stood
            // at the start of this frame.
            GroupSelectionState groupState = GetGroupSelectionState(pawns, disabledIds);
            if (DrawMasterToggleRow(
                new Rect(0f, rowY, scrollBody.width, 28f),
                "全部允许",
                groupState))
            {
                // From None or Partial a click allows every listed pawn; from All it disables
                // every listed pawn. An empty list reports All, so a click asks to disable, but
                // there is no pawn to change.
                bool allowAll = groupState != GroupSelectionState.All;
                SetAllowedForAll(pawns, disabledIds, allowAll);
            }

            rowY += 34f;

            // With no pawns a placeholder label is drawn and the scroll view is closed before
            // returning, since Begin and End must stay paired.
            if (pawns.Count == 0)
            {
                Widgets.Label(
                    new Rect(18f, rowY, scrollBody.width - 18f, 24f),
                    "DLS.DoorLockAccessNoMatchingPawns".Translate());
                Widgets.EndScrollView();
                return;
            }

            for (int i = 0; i < pawns.Count; i++)
            {
                Pawn pawn = pawns[i];
                // A pawn counts as allowed exactly when its id is missing from the disabled list.
                bool allowed = !disabledIds.Contains(pawn.thingIDNumber);
                bool oldAllowed = allowed;
                DrawCheckboxRow(new Rect(18f, rowY, scrollBody.width - 18f, 28f), pawn, GetPawnDisplayLabel(pawn), ref allowed);
                // The list is only touched when the checkbox actually changed this frame, not on
                // every redraw.
                if (allowed != oldAllowed)
                {
                    SetAllowedForPawn(disabledIds, pawn, allowed);
                }
                rowY += 34f;
            }

            Widgets.EndScrollView();
        }

        /// <summary>
        /// Text.Anchor and Text.WordWrap are global IMGUI text settings, so they are saved and
        /// restored in finally to keep them from leaking into later drawing, even if the label call
        /// throws.
        /// </summary>
        private static void DrawSectionHeader(Rect rect, string title)
        {
            TextAnchor oldAnchor = Text.Anchor;
            bool oldWordWrap = Text.WordWrap;
            try
            {
                Text.Anchor = TextAnchor.MiddleLeft;
                Text.WordWrap = false;
                Widgets.Label(rect, title);
            }
            finally
            {
                Text.Anchor = oldAnchor;
                Text.WordWrap = oldWordWrap;
            }
        }

        /// <summary>
        /// 42 px covers the master row and margin; an empty list still reserves one 34 px row for
        /// the placeholder label.
        /// </summary>
        private static float GetPawnSectionContentHeight(int pawnCount)
        {
            return 42f + (pawnCount > 0 ? pawnCount * 34f : 34f);
        }

        /// <summary>
        /// Counts how many listed pawns are not disabled: zero gives None, all of them gives All,
        /// anything between gives Partial; a null or empty list is reported as All.
        /// </summary>
        private static GroupSelectionState GetGroupSelectionState(List<Pawn> pawns, List<int> disabledIds)
        {
            if (pawns == null || pawns.Count == 0)
            {
                return GroupSelectionState.All;
            }

            int allowedCount = 0;
            for (int i = 0; i < pawns.Count; i++)
            {
                if (!disabledIds.Contains(pawns[i].thingIDNumber))
                {
                    allowedCount++;
                }
            }

            if (allowedCount <= 0)
            {
                return GroupSelectionState.None;
            }

            if (allowedCount >= pawns.Count)
            {
                return GroupSelectionState.All;
            }

            return GroupSelectionState.Partial;
        }

        /// <summary>
        /// Applies the same allowed value to each listed pawn; ids of pawns not in the list are
        /// left as they are.
        /// </summary>
        private static void SetAllowedForAll(List<Pawn> pawns, List<int> disabledIds, bool allowAll)
        {
            if (pawns == null)
            {
                return;
            }

            for (int i = 0; i < pawns.Count; i++)
            {
                SetAllowedForPawn(disabledIds, pawns[i], allowAll);
            }
        }

        /// <summary>
        /// Allowing removes the pawn's id from the list; disabling adds it, and the Contains check
        /// keeps this method from adding the same id twice.
        /// </summary>
        private static void SetAllowedForPawn(List<int> disabledIds, Pawn pawn, bool allowed)
        {
            if (pawn == null || disabledIds == null)
            {
                return;
            }

            if (allowed)
            {
                disabledIds.Remove(pawn.thingIDNumber);
                return;
            }

            if (!disabledIds.Contains(pawn.thingIDNumber))
            {
                disabledIds.Add(pawn.thingIDNumber);
            }
        }

        /// <summary>
        /// Draws a clickable row made of a state icon and a label, and reports whether it was
        /// clicked this frame.
        /// </summary>
        private static bool DrawMasterToggleRow(Rect rect, string label, GroupSelectionState state)
        {
            // The invisible button spans the whole row, so a click on the icon or the label
            // counts. When it fires the method returns at once and the row is drawn again on the
            // next frame.
            if (Widgets.ButtonInvisible(rect))
            {
                return true;
            }

            Rect iconRect = new Rect(rect.x, rect.y + 2f, 24f, 24f);
            Rect labelRect = new Rect(rect.x + 34f, rect.y, rect.width - 34f, rect.height);
            DrawStateIcon(iconRect, state);

            TextAnchor oldAnchor = Text.Anchor;
            bool oldWordWrap = Text.WordWrap;
            try
            {
                Text.Anchor = TextAnchor.MiddleLeft;
                Text.WordWrap = false;
                Widgets.Label(labelRect, label);
            }
            finally
            {
                Text.Anchor = oldAnchor;
                Text.WordWrap = oldWordWrap;
            }

            return false;
        }

        /// <summary>
        /// Draws the tri-state icon. For All and None a normal checkbox is drawn from a throwaway
        /// local, so the checkbox's own click handling can never change the group state; only
        /// DrawMasterToggleRow's button does.
        /// </summary>
        private static void DrawStateIcon(Rect rect, GroupSelectionState state)
        {
            Color oldColor = GUI.color;
            try
            {
                if (state == GroupSelectionState.All)
                {
                    bool checkAll = true;
                    Widgets.Checkbox(rect.position, ref checkAll, 24f, false, false);
                    return;
                }

                if (state == GroupSelectionState.None)
                {
                    bool checkNone = false;
                    Widgets.Checkbox(rect.position, ref checkNone, 24f, false, false);
                    return;
                }

                // Partial uses the reflected texture when one was found.
                if (CheckboxPartialTex != null)
                {
                    GUI.DrawTexture(rect, CheckboxPartialTex);
                    return;
                }

                // Without a partial texture, an empty checkbox is drawn with a yellow bar across
                // its middle; with a 24 px icon the bar is 16 px wide and 4 px tall.
                bool checkPartial = false;
                Widgets.Checkbox(rect.position, ref checkPartial, 24f, false, false);
                Color oldPartialColor = GUI.color;
                try
                {
                    GUI.color = new Color(0.95f, 0.82f, 0.18f, 1f);
                    Widgets.DrawBoxSolid(
                        new Rect(rect.x + 4f, rect.center.y - 2f, rect.width - 8f, 4f),
                        GUI.color);
                }
                finally
                {
                    GUI.color = oldPartialColor;
                }
            }
            finally
            {
                GUI.color = oldColor;
            }
        }

        /// <summary>
        /// Draws one pawn row: a 24 px checkbox at the left, then, when pawn is given, a 26 px
        /// portrait and the label. Either the checkbox or a click on the portrait and label area
        /// flips value.
        /// </summary>
        private static void DrawCheckboxRow(Rect rect, Pawn pawn, string label, ref bool value)
        {
            Rect checkboxRect = new Rect(rect.x, rect.y + 2f, 24f, 24f);
            Widgets.Checkbox(checkboxRect.position, ref value, 24f, false, false);

            float textLeftPadding = 34f;
            float textX = rect.x + textLeftPadding;
            float textWidth = rect.width - textLeftPadding;
            Rect portraitRect = Rect.zero;
            Rect labelRect;
            if (pawn != null)
            {
                portraitRect = new Rect(textX, rect.y + 1f, 26f, 26f);
                // The label starts 8 px after the portrait, at rect.x + 68; its width is clamped
                // at zero so a very narrow row cannot give a negative rect.
                labelRect = new Rect(portraitRect.xMax + 8f, rect.y, Mathf.Max(0f, textWidth - 34f), rect.height);
            }
            else
            {
                labelRect = new Rect(textX, rect.y, textWidth, rect.height);
            }

            // With a pawn the clickable area covers portrait and label together; without one it
            // covers the label only. It does not overlap the checkbox, which starts at rect.x and
            // is 24 px wide.
            if (Widgets.ButtonInvisible(pawn != null ? new Rect(textX, rect.y, textWidth, rect.height) : labelRect))
            {
                value = !value;
            }

            if (pawn != null)
            {
                DrawPawnPortrait(portraitRect, pawn);
            }

            TextAnchor oldAnchor = Text.Anchor;
            bool oldWordWrap = Text.WordWrap;
            try
            {
                Text.Anchor = TextAnchor.MiddleLeft;
                Text.WordWrap = false;
                Widgets.Label(labelRect, label);
            }
            finally
            {
                Text.Anchor = oldAnchor;
                Text.WordWrap = oldWordWrap;
            }
        }

        /// <summary>
        /// Prefers a rendered portrait and falls back to the def's icon when none can be obtained.
        /// </summary>
        private static void DrawPawnPortrait(Rect rect, Pawn pawn)
        {
            if (pawn == null)
            {
                return;
            }

            Texture texture = GetPawnPortraitTexture(pawn, rect.size);
            if (texture != null)
            {
                GUI.DrawTexture(rect, texture, ScaleMode.ScaleToFit);
                return;
            }

            Widgets.DefIcon(
                rect,
                pawn.def,
                null,
                1f,
                null,
                false,
                null,
                null);
        }

        /// <summary>
        /// Finds, by reflection and on every call, the first static method named Get on
        /// PortraitsCache that returns a Texture, and invokes it with arguments built only from
        /// each parameter's type.
        /// </summary>
        private static Texture GetPawnPortraitTexture(Pawn pawn, Vector2 size)
        {
            try
            {
                MethodInfo getMethod = typeof(PortraitsCache).GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)
                    .FirstOrDefault(method =>
                        method.Name == "Get" &&
                        typeof(Texture).IsAssignableFrom(method.ReturnType));

                if (getMethod == null)
                {
                    return null;
                }

                ParameterInfo[] parameters = getMethod.GetParameters();
                object[] arguments = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    ParameterInfo parameter = parameters[i];
                    // Each parameter is filled by type: the pawn, the requested size, a
                    // south-facing rotation, a zero offset, then defaults where declared, with 1
                    // for floats, false for bools and null for anything else.
                    if (parameter.ParameterType == typeof(Pawn))
                    {
                        arguments[i] = pawn;
                        continue;
                    }

                    if (parameter.ParameterType == typeof(Vector2))
                    {
                        arguments[i] = size;
                        continue;
                    }

                    if (parameter.ParameterType == typeof(Rot4))
                    {
                        arguments[i] = Rot4.South;
                        continue;
                    }

                    if (parameter.ParameterType == typeof(Vector3))
                    {
                        arguments[i] = Vector3.zero;
                        continue;
                    }

                    if (parameter.ParameterType == typeof(float))
                    {
                        arguments[i] = parameter.HasDefaultValue ? parameter.DefaultValue : 1f;
                        continue;
                    }

                    if (parameter.ParameterType == typeof(bool))
                    {
                        arguments[i] = parameter.HasDefaultValue ? parameter.DefaultValue : false;
                        continue;
                    }

                    arguments[i] = parameter.HasDefaultValue ? parameter.DefaultValue : null;
                }

                return getMethod.Invoke(null, arguments) as Texture;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Brings the stored id lists in line with the pawns currently on the map; without a map
        /// nothing is touched, so ids are never pruned against an empty list.
        /// </summary>
        private static void EnsurePawnDefaults(DoorLockAccessSettings settings, Map map)
        {
            if (settings == null || map == null)
            {
                return;
            }

            // Ids of pawns no longer in a group (despawned, dead or now in another group) are
            // dropped, so a pawn that leaves and comes back starts out allowed again.
            SyncDisabledList(settings.DisabledColonistAdultIds, GetColonists(map, false));
            SyncDisabledList(settings.DisabledColonistChildIds, GetColonists(map, true));
            // Prisoners also get a known-id list, which is how new prisoners start disabled while
            // the player can still allow them later.
            SyncPrisonerDefaults(
                settings.KnownPrisonerAdultIds,
                settings.DisabledPrisonerAdultIds,
                GetPrisoners(map, false));
            SyncPrisonerDefaults(
                settings.KnownPrisonerChildIds,
                settings.DisabledPrisonerChildIds,
                GetPrisoners(map, true));
            SyncDisabledList(settings.DisabledSlaveAdultIds, GetSlaves(map, false));
            SyncDisabledList(settings.DisabledSlaveChildIds, GetSlaves(map, true));
            SyncDisabledList(settings.DisabledMechanoidIds, GetColonyMechanoids(map));
            SyncDisabledList(settings.DisabledAnimalIds, GetColonyAnimals(map));
        }

        /// <summary>
        /// Prunes both lists to current prisoners, then disables each prisoner seen for the first
        /// time. Example: prisoner 120 arrives, giving known [120] and disabled [120]; if the
        /// player allows it, disabled becomes [], and since 120 is already known it is not disabled
        /// again on the next frame.
        /// </summary>
        private static void SyncPrisonerDefaults(
            List<int> knownIds,
            List<int> disabledIds,
            List<Pawn> currentPawns)
        {
            if (knownIds == null || disabledIds == null || currentPawns == null)
            {
                return;
            }

            HashSet<int> currentIds = new HashSet<int>(currentPawns.Select(pawn => pawn.thingIDNumber));

            // Pruning the known list too means a prisoner who leaves this group and returns,
            // including one whose child classification changes, is treated as new and disabled
            // again.
            knownIds.RemoveAll(id => !currentIds.Contains(id));
            disabledIds.RemoveAll(id => !currentIds.Contains(id));

            for (int i = 0; i < currentPawns.Count; i++)
            {
                int pawnId = currentPawns[i].thingIDNumber;
                if (!knownIds.Contains(pawnId))
                {
                    knownIds.Add(pawnId);
                    if (!disabledIds.Contains(pawnId))
                    {
                        disabledIds.Add(pawnId);
                    }
                }
            }
        }

        /// <summary>
        /// Only removes ids of pawns missing from the current group; it never adds any, so groups
        /// handled here default to allowed.
        /// </summary>
        private static void SyncDisabledList(List<int> disabledIds, List<Pawn> currentPawns)
        {
            if (disabledIds == null)
            {
                return;
            }

            HashSet<int> currentIds = new HashSet<int>(currentPawns.Select(pawn => pawn.thingIDNumber));
            disabledIds.RemoveAll(id => !currentIds.Contains(id));
        }

        /// <summary>
        /// Colonists exclude the colony's prisoners and slaves; children selects the child or the
        /// adult half according to DoorLockUtility.IsChildForDoorAccess.
        /// </summary>
        private static List<Pawn> GetColonists(Map map, bool children)
        {
            return GetHumanlikePawns(
                map,
                pawn => pawn.IsColonist &&
                        !pawn.IsPrisonerOfColony &&
                        !pawn.IsSlaveOfColony &&
                        DoorLockUtility.IsChildForDoorAccess(pawn) == children);
        }

        private static List<Pawn> GetPrisoners(Map map, bool children)
        {
            return GetHumanlikePawns(
                map,
                pawn => pawn.IsPrisonerOfColony &&
                        DoorLockUtility.IsChildForDoorAccess(pawn) == children);
        }

        private static List<Pawn> GetSlaves(Map map, bool children)
        {
            return GetHumanlikePawns(
                map,
                pawn => pawn.IsSlaveOfColony &&
                        DoorLockUtility.IsChildForDoorAccess(pawn) == children);
        }

        /// <summary>
        /// Returns spawned, living humanlike pawns that pass predicate, or an empty list when there
        /// is no map.
        /// </summary>
        private static List<Pawn> GetHumanlikePawns(Map map, Func<Pawn, bool> predicate)
        {
            if (map == null || map.mapPawns == null)
            {
                return new List<Pawn>();
            }

            return map.mapPawns.AllPawnsSpawned
                .Where(pawn =>
                    pawn != null &&
                    pawn.Spawned &&
                    !pawn.Dead &&
                    pawn.RaceProps != null &&
                    pawn.RaceProps.Humanlike &&
                    predicate(pawn))
                .OrderBy(GetPawnSortLabel)
                .ThenBy(pawn => pawn.thingIDNumber)
                .ToList();
        }

        private static List<Pawn> GetColonyAnimals(Map map)
        {
            return GetAnimalPawns(
                map,
                pawn => pawn.Faction == Faction.OfPlayer);
        }

        /// <summary>
        /// Same filtering and ordering as GetHumanlikePawns, but only for animal races that are
        /// neither humanlike nor mechanoid.
        /// </summary>
        private static List<Pawn> GetAnimalPawns(Map map, Func<Pawn, bool> predicate)
        {
            if (map == null || map.mapPawns == null)
            {
                return new List<Pawn>();
            }

            return map.mapPawns.AllPawnsSpawned
                .Where(pawn =>
                    pawn != null &&
                    pawn.Spawned &&
                    !pawn.Dead &&
                    pawn.RaceProps != null &&
                    pawn.RaceProps.Animal &&
                    !pawn.RaceProps.Humanlike &&
                    !pawn.RaceProps.IsMechanoid &&
                    predicate(pawn))
                .OrderBy(GetPawnSortLabel)
                .ThenBy(pawn => pawn.thingIDNumber)
                .ToList();
        }

        /// <summary>
        /// Lists spawned, living mechanoids owned by the player's faction, in the same name-then-id
        /// order as the other groups.
        /// </summary>
        private static List<Pawn> GetColonyMechanoids(Map map)
        {
            if (map == null || map.mapPawns == null)
            {
                return new List<Pawn>();
            }

            return map.mapPawns.AllPawnsSpawned
                .Where(pawn =>
                    pawn != null &&
                    pawn.Spawned &&
                    !pawn.Dead &&
                    pawn.RaceProps != null &&
                    pawn.RaceProps.IsMechanoid &&
                    pawn.Faction == Faction.OfPlayer)
                .OrderBy(GetPawnSortLabel)
                .ThenBy(pawn => pawn.thingIDNumber)
                .ToList();
        }

        /// <summary>
        /// Appends the id after two spaces, so two pawns with the same name still show as distinct
        /// rows, such as "Bo  #412" and "Bo  #977".
        /// </summary>
        private static string GetPawnDisplayLabel(Pawn pawn)
        {
            return GetPawnSortLabel(pawn) + "  #" + pawn.thingIDNumber;
        }

        /// <summary>
        /// Uses the pawn's short name when it has one, otherwise its short capitalized label, and
        /// an empty string for null so sorting never sees null.
        /// </summary>
        private static string GetPawnSortLabel(Pawn pawn)
        {
            if (pawn == null)
            {
                return string.Empty;
            }

            if (pawn.Name != null)
            {
                return pawn.Name.ToStringShort;
            }

            return pawn.LabelShortCap ?? string.Empty;
        }

        /// <summary>
        /// Scans static Texture2D fields on Widgets for a name containing "checkbox" plus
        /// "partial", "mixed" or "multi", ignoring case, and returns the first match in the order
        /// reflection lists the fields. Any exception leaves the result null.
        /// </summary>
        private static Texture2D ResolveAnyPartialCheckboxTexture()
        {
            try
            {
                var fields = typeof(Widgets).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                foreach (var field in fields)
                {
                    if (field.FieldType != typeof(Texture2D))
                    {
                        continue;
                    }

                    string fieldName = field.Name;
                    if (string.IsNullOrEmpty(fieldName))
                    {
                        continue;
                    }

                    string lowered = fieldName.ToLowerInvariant();
                    if (!lowered.Contains("checkbox"))
                    {
                        continue;
                    }

                    if (lowered.Contains("partial") || lowered.Contains("mixed") || lowered.Contains("multi"))
                    {
                        return field.GetValue(null) as Texture2D;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Looks up a static field by exact name on Widgets first and then on TexUI, returning its
        /// value only if it is a non-null Texture2D; exceptions give null.
        /// </summary>
        private static Texture2D ResolveCheckboxTexture(string fieldName)
        {
            try
            {
                var widgetsField = typeof(Widgets).GetField(fieldName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (widgetsField != null)
                {
                    var texture = widgetsField.GetValue(null) as Texture2D;
                    if (texture != null)
                    {
                        return texture;
                    }
                }

                var texUIField = typeof(TexUI).GetField(fieldName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                return texUIField != null ? texUIField.GetValue(null) as Texture2D : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
