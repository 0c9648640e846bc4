/*
 * Collects the outcome of each bundle load pass in shared static lists that the loader fills. It
 * prints failures and captured exception texts after the pass, and each of those outputs is gated
 * by its own preference flag. The lists are emptied before a reload so that entries from an
 * earlier pass are not printed again.
 */
using System;
using System.Collections.Generic;

namespace CustomItemsFramework
{
    internal class Console
    {
        /// <summary>
        /// For example, three of four items loaded from "pack.melon" prints "3/4 in pack.melon".
        /// </summary>
        public static void LogSuccess(string name, int loaded, int total)
        {
            if (Preferences.logLoadedBundles) MelonLoader.MelonLogger.Log($"{loaded}/{total} in {name}");
        }

        public static List<string> successfulBundles = new();
        public static List<string> failedBundles = new();
        public static List<string> exceptions = new();
        public static void WritePostLoadLog()
        {
            if (Preferences.logFailedBundles)
            {
                for (int i = 0; i < failedBundles.Count; i++)
                {
                    MelonLoader.MelonLogger.Log("Failed to load " + failedBundles[i]);
                }
            }
            if (Preferences.logExceptions)
            {
                for (int i = 0; i < exceptions.Count; i++)
                {
                    MelonLoader.MelonLogger.Log(exceptions[i]);
                }
            }
        }
        /// <summary>
        /// The debug reload calls this before loading again, so the post-load log shows only the
        /// latest pass.
        /// </summary>
        public static void ClearLogs()
        {
            successfulBundles.Clear();
            failedBundles.Clear();
            exceptions.Clear();
        }
    }
}
