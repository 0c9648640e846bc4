/*
 * Registers the mod's preferences in one MelonPrefs category and reads them into static flags
 * that the rest of the mod reads. Registering writes a missing entry with its default, so the first
 * start fills UserData/modprefs.ini.
 */
using MelonLoader;

namespace CustomItemsFramework
{
    internal static class Preferences
    {
        private static readonly string category = "CustomItemsFramework";

        internal static bool logLoadedBundles;
        internal static bool logFailedBundles;
        internal static bool logExceptions;
        internal static bool useVerboseLogging;
        internal static bool debugMode;
        /// <summary>Hides the disclaimer text.</summary>
        internal static bool dave;
        internal static bool itemReplacement;
        /// <summary>The file in the replacement config folder whose rules are used.</summary>
        internal static string replacementConfigFile;

        internal static void Setup()
        {
            MelonPrefs.RegisterCategory(category, BuildInfo.Name);
            logLoadedBundles = GetBool(nameof(logLoadedBundles), true);
            logFailedBundles = GetBool(nameof(logFailedBundles), true);
            logExceptions = GetBool(nameof(logExceptions), false);
            useVerboseLogging = GetBool(nameof(useVerboseLogging), false);
            debugMode = GetBool(nameof(debugMode), false);
            dave = GetBool(nameof(dave), false);
            itemReplacement = GetBool(nameof(itemReplacement), false);
            MelonPrefs.RegisterString(category, nameof(replacementConfigFile), "Random.json");
            replacementConfigFile = MelonPrefs.GetString(category, nameof(replacementConfigFile));
        }
        private static bool GetBool(string name, bool defaultValue)
        {
            MelonPrefs.RegisterBool(category, name, defaultValue);
            return MelonPrefs.GetBool(category, name);
        }
    }
}
