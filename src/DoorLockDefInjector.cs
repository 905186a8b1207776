/*
 * Adds the door access inspector tab to every thing def whose thing class is Building_Door or a
 * subclass, once all defs have loaded. Both the declared tab type list and the list of resolved
 * tab instances are updated, each only when the tab is not already present.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace DoorLockSystem
{
    [StaticConstructorOnStartup]
    public static class DoorLockDefInjector
    {
        static DoorLockDefInjector()
        {
            // Deferred until loading finishes, so the def database is complete when the defs are
            // scanned.
            LongEventHandler.ExecuteWhenFinished(InjectDoorLockTabs);
        }

        private static void InjectDoorLockTabs()
        {
            Type tabType = typeof(ITab_DoorLockAccess);
            List<ThingDef> defs = DefDatabase<ThingDef>.AllDefsListForReading;
            for (int i = 0; i < defs.Count; i++)
            {
                ThingDef def = defs[i];
                if (def?.thingClass == null || !typeof(Building_Door).IsAssignableFrom(def.thingClass))
                {
                    continue;
                }

                if (def.inspectorTabs == null)
                {
                    def.inspectorTabs = new List<Type>();
                }

                // The membership check keeps the tab from being listed twice on the same def.
                if (!def.inspectorTabs.Contains(tabType))
                {
                    def.inspectorTabs.Add(tabType);
                }

                // Defs resolved before this point keep their tab instances in this list, so the
                // shared tab instance is added here as well.
                if (def.inspectorTabsResolved == null)
                {
                    def.inspectorTabsResolved = new List<InspectTabBase>();
                }

                bool exists = false;
                for (int j = 0; j < def.inspectorTabsResolved.Count; j++)
                {
                    InspectTabBase tab = def.inspectorTabsResolved[j];
                    if (tab?.GetType() == tabType)
                    {
                        exists = true;
                        break;
                    }
                }

                if (!exists)
                {
                    def.inspectorTabsResolved.Add(InspectTabManager.GetSharedInstance(tabType));
                }
            }
        }
    }
}
