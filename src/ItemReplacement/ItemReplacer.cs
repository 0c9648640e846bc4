/*
 * Replaces guns and melee weapons already placed in a level with registered custom items,
 * following a JSON config. As items are registered, OnItemAdded builds two configs in memory: one
 * offers every item as a replacement for any gun or melee weapon, and one matches guns by ammo
 * weight. OnLevelWasInitialized writes both to the config folder, loads the file named by
 * Preferences.replacementConfigFile as the active config and runs ReplaceItems. For each eligible
 * object, every matching item adds its name to a pool as many times as its weight, one name is
 * drawn at random, and the spawned item is aligned to the original, which is then deactivated.
 * Setup must run before items are registered so the generated configs include them.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using StressLevelZero.Combat;
using StressLevelZero.Props.Weapons;
using StressLevelZero.Utilities;
using UnityEngine;

namespace CustomItemsFramework.ItemReplacement
{
    class ItemReplacer
    {
        // Settings
        static string configFolder = "ReplacementConfig";
        static string randomReplacementFileName = "Random.json";
        static string ammoWeightReplacementFileName = "AmmoWeight.json";

        /// <summary>
        /// Placeholder names used in a Replacement's itemName instead of a concrete object name:
        /// any gun, a gun of a given ammo weight, or any melee weapon.
        /// </summary>
        static string randomGunIdentifier = "RANDOM_GUN";
        static string randomLightIdentifier = "RANDOM_LIGHT";
        static string randomMediumIdentifier = "RANDOM_MEDIUM";
        static string randomHeavyIdentifier = "RANDOM_HEAVY";
        static string randomMeleeIdentifier = "RANDOM_MELEE";

        /// <summary>
        /// Loaded from disk on each level init; the two below are rebuilt in memory as items are
        /// registered and are only ever written out.
        /// </summary>
        static ReplacementInfo activeReplacementInfo = new ReplacementInfo();
        static ReplacementInfo randomReplacementInfo = new ReplacementInfo();
        static ReplacementInfo ammoWeightReplacementInfo = new ReplacementInfo();

        public static void Setup()
        {
            CustomItemsMod.OnItemAdded += OnItemAdded;
            configFolder = Path.Combine(BoneworksModdingToolkit.AssetBundles.userDataDir, configFolder);
            ResetReplacements();
        }

        public static void OnLevelWasInitialized()
        {
            // The generated files are rewritten on every level load, so hand edits to Random.json
            // or AmmoWeight.json are overwritten; a hand-made config needs a different file name.
            String randomReplacementsString = JsonConvert.SerializeObject(randomReplacementInfo, Formatting.Indented);
            Directory.CreateDirectory(configFolder);
            File.WriteAllText(Path.Combine(configFolder, randomReplacementFileName), randomReplacementsString);

            String ammoWeightReplacementString = JsonConvert.SerializeObject(ammoWeightReplacementInfo, Formatting.Indented);
            Directory.CreateDirectory(configFolder);
            File.WriteAllText(Path.Combine(configFolder, ammoWeightReplacementFileName), ammoWeightReplacementString);

            // Read after the writes, so choosing one of the generated file names loads what was
            // just written; a missing file makes ReadAllText throw and ReplaceItems is not
            // reached.
            activeReplacementInfo = JsonConvert.DeserializeObject<ReplacementInfo>(File.ReadAllText(Path.Combine(configFolder, Preferences.replacementConfigFile)));

            ReplaceItems();
        }

        private static void ReplaceItems()
        {
            String curLevelName = BoneworksSceneManager.GetCurrentSceneName();

            // Abort item replacement if the level is globally excluded
            if(activeReplacementInfo.globalExcludedLevels.Contains(curLevelName))
                return;

            // The array is taken before any spawning, so guns spawned in this loop are not
            // replaced themselves; inactive objects are not found.
            Gun[] existingGuns = UnityEngine.Object.FindObjectsOfType<Gun>();

            for (int iGun = 0; iGun < existingGuns.Length; iGun++)
            {
                try // In case the item wont have a ammo type it will fail, some mods parent part of themselves to StressLevelZeroMagazine
                {
                    if (IsNormalGun(existingGuns[iGun])) // it breaks with special guns
                    {
                        // Get replacement for guns
                        List<string> possibleReplacements = new List<string>();
                        // Builds a weighted pool: with item A matching at weight 2 and B at weight
                        // 1 the pool is A, A, B, so A is picked two times in three.
                        foreach (Item item in activeReplacementInfo.items)
                        {
                            if (item.excludedLevels.Contains(curLevelName))
                                continue;

                            Replacement replacement;
                            if (GunHasReplacement(item, existingGuns[iGun].name, GetGunWeight(existingGuns[iGun]), out replacement))
                            {
                                for (int iSpawn = 0; iSpawn < replacement.weight; iSpawn++)
                                    possibleReplacements.Add(item.itemName);
                            }
                        }

                        // Spawn in gun
                        string gunReplacement = possibleReplacements[UnityEngine.Random.Range(0, possibleReplacements.Count)];
                        // If the pool was empty, Random.Range(0, 0) returned 0, the index just
                        // above threw and the catch leaves this gun in place.
                        GameObject customGun = CustomItemsMod.GetCustomItem(gunReplacement);

                        Gun newGun = customGun.GetComponent<Gun>();

                        // Aligns fire points: gripRot is the old fire point's orientation and diff
                        // is the new fire point's rotation relative to the new gun's root, so root
                        // = gripRot times the inverse of diff puts the new fire point in the old
                        // one's orientation.
                        Quaternion gripRot = Quaternion.LookRotation(existingGuns[iGun].firePointTransform.forward, existingGuns[iGun].firePointTransform.up);
                        Quaternion diff = Quaternion.Inverse(customGun.transform.rotation) * newGun.firePointTransform.rotation;

                        customGun.transform.rotation = gripRot * Quaternion.Inverse(diff);
                        // Runs after the rotation is set, so the offset from the new trigger grip
                        // to the root is taken in the final orientation; the result puts the new
                        // trigger grip on the old one.
                        customGun.transform.position = existingGuns[iGun].triggerGrip.transform.position + (customGun.transform.position - newGun.triggerGrip.transform.position);
                        existingGuns[iGun].gameObject.SetActive(false);

                        // get magazine in sphere around gun
                        Collider[] magstoconvert = Physics.OverlapSphere(existingGuns[iGun].transform.position, 5f);
                        // Instance IDs of magazines already handled, so a magazine hit by several
                        // colliders is processed once; it is marked done even when it is not
                        // replaced.
                        List<int> magsDone = new List<int>();

                        foreach (Collider magCollider in magstoconvert)
                        {
                            Magazine existingMag = magCollider.gameObject.GetComponentInParent<Magazine>();
                            if (existingMag != null)
                            {
                                if (!magsDone.Contains(existingMag.gameObject.GetInstanceID()))
                                {
                                    // Check if both guns has mags
                                    if (newGun.magazineSocket != null && newGun.magazineSocket.magazineData != null && newGun.magazineSocket.magazineData.spawnableObject != null)
                                    {
                                        if (existingGuns[iGun].magazineSocket != null && existingGuns[iGun].magazineSocket.magazineData != null && existingGuns[iGun].magazineSocket.magazineData.spawnableObject != null)
                                        {
                                            // Check if magazine is compatible with new gun
                                            if (existingGuns[iGun].magazineSocket.magazineData.spawnableObject.title == existingMag.magazineData.spawnableObject.title)
                                            {
                                                // Only magazines whose title matches the old gun's
                                                // magazine are swapped for the new gun's magazine
                                                // prefab, looked up by prefab name; other magazines
                                                // in range are left alone.
                                                GameObject customMag = CustomItemsMod.GetCustomItem(newGun.magazineSocket.magazineData.spawnableObject.prefab.name);
                                                Magazine newMag = customMag.GetComponent<Magazine>();
                                                newMag.ResetMagazine();
                                                // Set position and rotation
                                                Quaternion gripRotMag = Quaternion.LookRotation(existingMag.grip.transform.forward, existingMag.grip.transform.up);
                                                Quaternion diffMag = Quaternion.Inverse(customMag.transform.rotation) * newMag.grip.transform.rotation;

                                                // Same alignment as for the gun, using the magazine
                                                // grips for both rotation and position.
                                                customMag.transform.rotation = gripRotMag * Quaternion.Inverse(diffMag);
                                                customMag.transform.position = existingMag.grip.transform.position + (customMag.transform.position - newMag.grip.transform.position);
                                                existingMag.gameObject.SetActive(false);
                                            }
                                        }
                                    }
                                    // mag is done
                                    magsDone.Add(existingMag.gameObject.GetInstanceID());
                                }
                            }
                        }
                    }
                }
                catch
                {

                }
            }

            // Move onto melee weapons
            StabSlash[] existingMelee = UnityEngine.Object.FindObjectsOfType<StabSlash>();

            for (int imelee = 0; imelee < existingMelee.Length; imelee++)
            {
                try
                {
                    // Skips breakable props and debris that carry StabSlash, filtered by name
                    // fragments in IsValidMelee.
                    if (!IsValidMelee(existingMelee[imelee].name))
                        continue;

                    List<string> possibleReplacements = new List<string>();
                    // Same weighted pool as for guns, matched through MeleeHasReplacement; an
                    // empty pool throws at the draw and the catch leaves the weapon in place.
                    foreach (Item item in activeReplacementInfo.items)
                    {
                        if (item.excludedLevels.Contains(curLevelName))
                            continue;

                        Replacement replacement;
                        if (MeleeHasReplacement(item, existingMelee[imelee].name, out replacement))
                        {
                            for (int iSpawn = 0; iSpawn < replacement.weight; iSpawn++)
                                possibleReplacements.Add(item.itemName);
                        }
                    }

                    // Spawn in melee
                    string meleeReplacement = possibleReplacements[UnityEngine.Random.Range(0, possibleReplacements.Count)];
                    GameObject customMelee = CustomItemsMod.GetCustomItem(meleeReplacement);

                    StabSlash newMelee = customMelee.GetComponent<StabSlash>();

                    // Each side uses its first stab point that has a transform, falling back to
                    // the weapon's root when none is set.
                    Transform existingStabPoint = existingMelee[imelee].transform;

                    if (existingMelee[imelee].stabPoints.Count > 0)
                    {
                        foreach (StabSlash.StabPoint stabpoint in existingMelee[imelee].stabPoints)
                        {
                            if (stabpoint.pointTran != null)
                            {
                                existingStabPoint = stabpoint.pointTran;
                                break;
                            }
                        }
                    }

                    Transform newStabPoint = customMelee.transform;

                    if (newMelee.stabPoints.Count > 0)
                    {
                        foreach (StabSlash.StabPoint stabpoint in newMelee.stabPoints)
                        {
                            if (stabpoint.pointTran != null)
                            {
                                newStabPoint = stabpoint.pointTran;
                                break;
                            }
                        }
                    }

                    Quaternion gripRot = Quaternion.LookRotation(existingStabPoint.forward, existingStabPoint.up);

                    // Rotation is matched on stab points the way guns match fire points, but the
                    // position is copied from the old root with no stab-point offset.
                    Quaternion diff = Quaternion.Inverse(customMelee.transform.rotation) * newStabPoint.rotation;

                    customMelee.transform.rotation = gripRot * Quaternion.Inverse(diff);
                    customMelee.transform.position = existingMelee[imelee].transform.position;

                    existingMelee[imelee].gameObject.SetActive(false);

                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Called from Setup, which leaves the generated configs with no items until registration
        /// adds them.
        /// </summary>
        public static void ResetReplacements()
        {
            activeReplacementInfo = new ReplacementInfo();
            randomReplacementInfo = new ReplacementInfo();
            ammoWeightReplacementInfo = new ReplacementInfo();

            // Add global levels excludes until the chamber is done
            randomReplacementInfo.globalExcludedLevels = new List<string>() { "scene_redactedChamber" };
            // Both generated configs start with this scene globally excluded; melee entries also
            // list it per item in OnItemAdded.
            ammoWeightReplacementInfo.globalExcludedLevels = new List<string>() { "scene_redactedChamber" };
        }

        /// <summary>
        /// Compares the IL2CPP runtime type's full name, so only guns whose exact type is SpawnGun
        /// or BalloonGun are excluded.
        /// </summary>
        private static Func<Gun, bool> IsNormalGun = (gun) => gun.GetIl2CppType().FullName != typeof(SpawnGun).FullName && gun.GetIl2CppType().FullName != typeof(BalloonGun).FullName;

        private static void OnItemAdded(GameObject obj)
        {
            if (obj == null)
                return;

            Gun gun = obj.GetComponent<Gun>();
            // Each gun gets one weight-1 entry per generated config: RANDOM_GUN in the random
            // config, and in the ammo-weight config the identifier of its own ammo weight, so
            // there it only replaces guns of the same weight class.
            if (gun)
            {
                // Add Random gun entries
                List<Replacement> validGunReplacementsRandom = new List<Replacement>() { new Replacement(randomGunIdentifier, 1) };
                List<Replacement> validGunReplacementsAmmoWeight = new List<Replacement>() { new Replacement(WeightToWeightName(GetGunWeight(gun)), 1) };
                randomReplacementInfo.items.Add(new Item(obj.name, validGunReplacementsRandom, new List<string>()));
                ammoWeightReplacementInfo.items.Add(new Item(obj.name, validGunReplacementsAmmoWeight, new List<string>()));
            }

            StabSlash melee = obj.GetComponent<StabSlash>();
            // Items with both a Gun and a StabSlash get only the gun entries.
            if (melee && !gun)
            {
                // Add Random melee entires
                List<Replacement> validReplacementsForMelee = new List<Replacement>() { new Replacement(randomMeleeIdentifier, 1) };
                // The same replacement list instance is shared by both configs.
                randomReplacementInfo.items.Add(new Item(obj.name, validReplacementsForMelee, new List<string>() { "scene_redactedChamber" }));
                ammoWeightReplacementInfo.items.Add(new Item(obj.name, validReplacementsForMelee, new List<string>() { "scene_redactedChamber" }));
            }
        }

        private static bool MeleeHasReplacement(Item item, string existingItemName, out Replacement replacement)
        {
            // Strips instance suffixes such as " (1)" before comparing with config names.
            existingItemName = GetCleanObjectName(existingItemName).Trim();

            Replacement sampleRandomReplacement = new Replacement();
            bool hasRandomReplacement = false;

            // An exact name match returns at once with its weight; otherwise the first
            // RANDOM_MELEE entry is kept as the fallback.
            foreach (Replacement replace in item.replacements)
            {
                if (replace.itemName == existingItemName)
                {
                    replacement = replace;
                    return true;
                }

                if (replace.itemName == randomMeleeIdentifier && !hasRandomReplacement)
                {
                    sampleRandomReplacement = replace;
                    hasRandomReplacement = true;
                }
            }

            replacement = sampleRandomReplacement;
            return hasRandomReplacement;
        }

        private static bool GunHasReplacement(Item item, string existingItemName, Weight ammoWeight, out Replacement replacement)
        {
            existingItemName = GetCleanObjectName(existingItemName).Trim();

            string weightName = WeightToWeightName(ammoWeight);

            Replacement sampleReplacement = new Replacement();
            bool hasSampleReplacement = false;

            // Exact name wins; otherwise the first entry that is RANDOM_GUN or names this gun's
            // weight class. Example: for a light-ammo gun named "Pistol (2)", entries RANDOM_LIGHT
            // weight 3 and Pistol weight 5 give Pistol with weight 5; without the Pistol entry
            // they give RANDOM_LIGHT with 3.
            foreach (Replacement replace in item.replacements)
            {
                if (replace.itemName == existingItemName)
                {
                    replacement = replace;
                    return true;
                }

                if (replace.itemName == randomGunIdentifier && !hasSampleReplacement)
                {
                    sampleReplacement = replace;
                    hasSampleReplacement = true;
                }
                else if (replace.itemName == weightName && !hasSampleReplacement)
                {
                    sampleReplacement = replace;
                    hasSampleReplacement = true;
                }
            }

            replacement = sampleReplacement;
            return hasSampleReplacement;
        }

        private static Weight GetGunWeight(Gun gun)
        {
            // Default when the gun has neither an override magazine nor magazine data; an override
            // magazine takes precedence over the socket's data.
            Weight ammoWeight = Weight.Medium;
            if (gun.overrideMagazine != null)
                ammoWeight = gun.overrideMagazine.weight;
            else
            {
                if (gun.magazineSocket != null && gun.magazineSocket.magazineData != null)
                    ammoWeight = gun.magazineSocket.magazineData.weight;
            }
            return ammoWeight;
        }

        private static string WeightToWeightName(Weight weight)
        {
            // Any weight other than Light or Medium maps to the heavy identifier.
            if (weight == Weight.Light)
                return randomLightIdentifier;
            else if (weight == Weight.Medium)
                return randomMediumIdentifier;
            else
                return randomHeavyIdentifier;
        }

        private static bool IsValidMelee(string name)
        {
            if (name.Contains("prop_brick"))
                return false;

            if (name.Contains("dest_bottle"))
                return false;

            if (name.Contains("Bottle_chunk"))
                return false;

            if (name.Contains("WoodG3"))
                return false;

            if (name.Contains("dest_plant"))
                return false;

            if (name.Contains("Props_Brick"))
                return false;

            if (name.Contains("dest_vase"))
                return false;

            if (name.Contains("dest_clayPot"))
                return false;

            return true;
        }

        // Remove the "(some number)" from Object names
        static string GetCleanObjectName(string str)
        {
            // Matches a space, an opening parenthesis, one to three digits and any number of
            // closing parentheses, anywhere in the string: "Pistol (12)" becomes "Pistol", while
            // "Pistol(Clone)" is unchanged.
            Regex parenthesesRegex = new Regex(@" \([0-9][0-9]?[0-9]?\)*");
            str = parenthesesRegex.Replace(str, "");

            // The same for square brackets, so "Pistol [3]" becomes "Pistol".
            Regex bracketsRegex = new Regex(@" \[[0-9][0-9]?[0-9]?\]*");
            return bracketsRegex.Replace(str, "");
        }
    }

    // More serializable classes for replacements
    class ReplacementInfo
    {
        /// <summary>
        /// JSON shape of a config file: levels where nothing is replaced, and the items that may be
        /// spawned as replacements.
        /// </summary>
        public List<string> globalExcludedLevels = new List<string>();
        public List<Item> items = new List<Item>();
    }

    /// <summary>
    /// One spawnable custom item, by the name passed to GetCustomItem, with the names of the
    /// objects it may replace and the levels where it is never used.
    /// </summary>
    struct Item
    {
        public Item(string itemName, List<Replacement> replacements, List<string> excludedLevels)
        {
            this.itemName = itemName;
            this.replacements = replacements;
            this.excludedLevels = excludedLevels;
        }

        public string itemName;
        public List<Replacement> replacements;
        public List<string> excludedLevels;
    }

    /// <summary>
    /// itemName is either a cleaned object name or one of the RANDOM_ identifiers; weight is how
    /// many times the item enters the draw pool, so 0 or a negative value adds nothing.
    /// </summary>
    struct Replacement
    {
        public Replacement(string itemName, int weight)
        {
            this.itemName = itemName;
            this.weight = weight;
        }

        public string itemName;
        public int weight;
    }
}
