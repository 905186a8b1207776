/*
 * Inspector tab shown on doors that are on a map. It draws the door access settings through
 * DoorLockAccessUI inside the tab window, with a 10-pixel margin.
 */
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace DoorLockSystem
{
    public class ITab_DoorLockAccess : ITab
    {
        private Building_Door SelDoor => SelThing as Building_Door;
        private static readonly Vector2 WinSize = new Vector2(420f, 480f);

        public ITab_DoorLockAccess()
        {
            size = WinSize;
            labelKey = "DLS.DoorLockAccessMenu";
        }

        public override bool IsVisible => SelDoor?.Map != null;

        protected override void FillTab()
        {
            DoorLockAccessUI.DrawContents(new Rect(0f, 0f, WinSize.x, WinSize.y).ContractedBy(10f), SelDoor, false);
        }
    }
}
