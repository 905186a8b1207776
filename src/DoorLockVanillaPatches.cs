/*
 * Hooks the door lock rules into door opening and door inspection text through Harmony postfixes.
 * Patch targets come from DoorLockReflectionUtility. It returns the base Building_Door method plus
 * every override with the same signature declared by a loaded subclass, so doors from other mods
 * are covered too. The open check asks DoorLockUtility for a decision and, where one exists,
 * applies it over the vanilla answer, with separate handling for animals being led. A refused pawn
 * queues a warning message.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;

namespace DoorLockSystem
{
    [HarmonyPatch]
    public static class DLS_Patch_DoorCanOpen
    {
        public static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodBase method in DoorLockReflectionUtility.GetDoorMethods("PawnCanOpen", new Type[] { typeof(Pawn) }, typeof(bool)))
            {
                yield return method;
            }
        }

        /// <summary>
        /// Lowest priority, so this postfix runs after other postfixes and sets the final result.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        public static void Postfix(Building_Door __instance, Pawn p, ref bool __result)
        {
            if (__instance == null || p == null || p.Dead)
            {
                return;
            }

            // When there is no decision, for example for a hostile pawn or a non-player animal,
            // the vanilla result stays untouched.
            if (!DoorLockUtility.TryGetDoorLockDecision(p, __instance, out bool allowed, out bool allowOverrideVanilla))
            {
                return;
            }

            if (DoorLockAnimalPassageUtility.IsDoorLockAnimal(p))
            {
                // A led animal may pass whenever its handler may, even if the animal itself is
                // blocked.
                if (DoorLockAnimalPassageUtility.IsTemporarilyAllowedBecauseHandled(p, __instance))
                {
                    __result = true;
                    return;
                }

                if (!allowed)
                {
                    __result = false;
                    return;
                }

                // An allowed animal keeps the vanilla answer rather than being forced through.
                return;
            }

            // For humanlike pawns and mechanoids, the lock rule replaces the vanilla answer in
            // both directions, so an allowed pawn opens a door that vanilla would refuse.
            __result = allowed;
            if (!allowed)
            {
                DoorLockNoPathMessageUtility.TryShowLockedDoorNoPathMessage(p, __instance);
            }
        }
    }

    [HarmonyPatch]
    public static class DLS_Patch_DoorInspectString
    {
        public static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodBase method in DoorLockReflectionUtility.GetDoorMethods("GetInspectString", Type.EmptyTypes, typeof(string)))
            {
                yield return method;
            }
        }

        [HarmonyPriority(Priority.Last)]
        public static void Postfix(Building_Door __instance, ref string __result)
        {
            if (__instance?.Map == null)
            {
                return;
            }

            // Called for its side effect: viewing a door's inspect text creates and stores its
            // settings entry.
            DoorLockUtility.GetOrCreateDoorLockSettings(__instance);
            string hint = "DLS.DoorLockInspectEnabled".Translate().ToString();
            if (string.IsNullOrEmpty(__result))
            {
                __result = hint;
                return;
            }

            // This check stops the hint being appended twice, for example when a patched override
            // calls the patched base method and both postfixes run.
            if (!__result.Contains(hint))
            {
                __result = __result + "\n" + hint;
            }
        }
    }

    internal static class DoorLockReflectionUtility
    {
        public static IEnumerable<MethodBase> GetDoorMethods(string methodName, Type[] parameters, Type returnType)
        {
            // Tracks returned methods so Harmony never receives the same method twice.
            HashSet<MethodBase> yielded = new HashSet<MethodBase>();
            MethodInfo baseMethod = AccessTools.Method(typeof(Building_Door), methodName, parameters);
            if (baseMethod != null && (returnType == null || baseMethod.ReturnType == returnType) && yielded.Add(baseMethod))
            {
                yield return baseMethod;
            }

            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                foreach (Type type in GetLoadableTypes(assemblies[i]))
                {
                    if (type == null || type == typeof(Building_Door) || !typeof(Building_Door).IsAssignableFrom(type))
                    {
                        continue;
                    }

                    // DeclaredOnly with exact parameter types limits results to methods a subclass
                    // declares itself; inherited methods are already covered by the base method.
                    MethodInfo method = type.GetMethod(
                        methodName,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null,
                        parameters,
                        null);
                    if (method == null || (returnType != null && method.ReturnType != returnType))
                    {
                        continue;
                    }

                    if (yielded.Add(method))
                    {
                        yield return method;
                    }
                }
            }
        }

        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            if (assembly == null)
            {
                yield break;
            }

            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // When some types fail to load, the exception still carries the loadable ones,
                // with nulls where loading failed; those nulls are filtered out below.
                types = ex.Types;
            }

            if (types == null)
            {
                yield break;
            }

            for (int i = 0; i < types.Length; i++)
            {
                if (types[i] != null)
                {
                    yield return types[i];
                }
            }
        }
    }
}
