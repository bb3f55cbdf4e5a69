/*
 * Harmony finalizers that swallow NullReferenceExceptions tied to another add-on's filth-cleaning
 * toil. One patch wraps that add-on's cleaning methods directly. The other wraps every JobDriver
 * tick and drops a null-reference exception only when its text or stack trace names both the
 * add-on and its cleaning toil; every other exception is passed on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Verse;
using Verse.AI;

namespace AutoTractorAI
{
    [HarmonyPatch]
    internal static class CommonSenseCleanFilthPatch
    {
        /// <summary>
        /// Harmony skips this patch class when CommonSense.Utility is absent, so PatchAll goes on
        /// with the other patches.
        /// </summary>
        private static bool Prepare() => AccessTools.TypeByName("CommonSense.Utility") != null;

        /// <summary>
        /// Finds, by name, the methods of CommonSense.Utility's nested types whose names contain
        /// the CleanFilthToil marker. If that type is absent, nothing is yielded and no method is
        /// patched.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            Type utilityType = AccessTools.TypeByName("CommonSense.Utility");
            if (utilityType == null)
            {
                yield break;
            }

            Type[] nestedTypes = utilityType.GetNestedTypes(AccessTools.all);
            for (int i = 0; i < nestedTypes.Length; i++)
            {
                MethodInfo[] methods = nestedTypes[i].GetMethods(AccessTools.all);
                for (int j = 0; j < methods.Length; j++)
                {
                    if (methods[j].Name.Contains("<CleanFilthToil>b__"))
                    {
                        yield return methods[j];
                    }
                }
            }
        }

        /// <summary>
        /// Returning null from a Harmony finalizer suppresses the exception; any other exception
        /// type is passed back and still thrown.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            return __exception is NullReferenceException ? null : __exception;
        }
    }

    [HarmonyPatch(typeof(JobDriver), "DriverTick")]
    internal static class CommonSenseIngestPatch
    {
        private static Exception Finalizer(JobDriver __instance, Exception __exception)
        {
            if (__exception == null)
            {
                return null;
            }

            if (__exception is NullReferenceException && IsCommonSenseCleanFilthException(__exception))
            {
                return null;
            }

            return __exception;
        }

        private static bool IsCommonSenseCleanFilthException(Exception exception)
        {
            string exceptionText = exception.ToString();
            // StackTrace can be null, so it falls back to an empty string, which the check below
            // rejects.
            string stackTrace = exception.StackTrace ?? string.Empty;
            return ContainsCommonSenseCleanFilth(exceptionText)
                || ContainsCommonSenseCleanFilth(stackTrace);
        }

        private static bool ContainsCommonSenseCleanFilth(string text)
        {
            return !string.IsNullOrEmpty(text)
                && text.Contains("CommonSense")
                && text.Contains("CleanFilthToil");
        }
    }
}
