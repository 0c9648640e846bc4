/*
 * Checks item replacement when the range level loads: which level guns, magazines and melee items
 * are deactivated, and where their replacements sit and face. The level is loaded under other
 * scene names so that the rules' excluded levels take effect, and the config files read after the
 * load are matched with regular expressions. The private rule matching in ItemReplacer is called
 * through reflection, with out values read back from the argument array. Tests share the Game
 * collection and put back the config file preference they change.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using CustomItemsFramework.ItemReplacement;
using StressLevelZero.Combat;
using Stubs;
using UnityEngine;
using Xunit;

namespace CustomItemsFramework.Tests
{
    [Collection("Game")]
    public class ReplacementTests
    {
        /// <summary>
        /// Takes the fixture only so that the game is started before these tests run.
        /// </summary>
        public ReplacementTests(Game game) { }

        /// <summary>
        /// Vectors count as equal when less than 0.001 apart; the message shows both values when
        /// they are not.
        /// </summary>
        private static void AssertNear(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.001f, $"{expected} != {actual}");
        /// <summary>
        /// Only checks whether the lookup finds the object.
        /// </summary>
        private static bool Active(string path) => Game.Object(path) != null;
        /// <summary>Loads the range level under another name, which the rules may exclude.</summary>
        private static string LoadRange(string levelName)
        {
            // A copy is needed only for other names, since copying a file onto itself throws;
            // overwrite is on so that a copy left by an earlier run does no harm.
            if (levelName != "scene_range") File.Copy("scene_range.json", levelName + ".json", true);
            // Returns the log text of this one load, which the missing config test searches.
            return Game.Capture(() => GameLoop.LoadLevel(2, levelName + ".json"));
        }

        [Fact]
        public void ReplacesGunsMagazinesAndMeleeByTheConfiguredRules()
        {
            LoadRange("scene_range");
            string random = File.ReadAllText(Path.Combine("UserData", "ReplacementConfig", "Random.json"));
            string ammoWeight = File.ReadAllText(Path.Combine("UserData", "ReplacementConfig", "AmmoWeight.json"));
            // Each pattern requires the given item's first replacement to be the named random
            // pool, allowing any whitespace in between.
            Assert.Matches("\"Pistol\",\\s+\"replacements\": \\[\\s+{\\s+\"itemName\": \"RANDOM_GUN\"", random);
            Assert.Matches("\"Pistol\",\\s+\"replacements\": \\[\\s+{\\s+\"itemName\": \"RANDOM_LIGHT\"", ammoWeight);
            Assert.Matches("\"Burst\",\\s+\"replacements\": \\[\\s+{\\s+\"itemName\": \"RANDOM_MEDIUM\"", ammoWeight);
            Assert.Matches("\"Sword\",\\s+\"replacements\": \\[\\s+{\\s+\"itemName\": \"RANDOM_MELEE\"", ammoWeight);

            // The level gun is gone while SpawnGun stays, and the new pistol is placed so that its
            // Grip sits at (5, -0.1, 0) with FirePoint facing +x.
            Assert.False(Active("LevelGun (1)"));
            Assert.True(Active("SpawnGun"));
            Transform pistol = Game.Object("Pistol(Clone)").transform;
            AssertNear(new Vector3(5, -0.1f, 0), pistol.Find("Grip").position);
            AssertNear(new Vector3(1, 0, 0), pistol.Find("FirePoint").forward);

            // The nearby magazine is replaced by a PistolMag at (6, 0, 0); FarMag stays.
            Assert.False(Active("LevelMag"));
            Assert.True(Active("FarMag"));
            AssertNear(new Vector3(6, 0, 0), Game.Object("PistolMag(Clone)").transform.position);

            // The Axe is replaced by a Sword whose Tip faces +z; the brick prop is left in place.
            Assert.False(Active("Axe"));
            Assert.True(Active("prop_brick (2)"));
            Transform sword = Game.Object("Sword(Clone)").transform;
            AssertNear(new Vector3(0, 0, 3), sword.position);
            AssertNear(Vector3.forward, sword.Find("Tip").forward);
        }

        [Fact]
        public void ExcludedLevelsAndAMissingConfigReplaceNothing()
        {
            // scene_quiet keeps both items, while scene_nosword replaces the gun but keeps the
            // Axe.
            LoadRange("scene_quiet");
            Assert.True(Active("LevelGun (1)") && Active("Axe"));
            LoadRange("scene_nosword");
            Assert.True(!Active("LevelGun (1)") && Active("Axe"));

            // With a config file that does not exist, the load must name the file in its log and
            // replace nothing; one more frame must run without throwing.
            Preferences.replacementConfigFile = "Missing.json";
            try
            {
                Assert.Contains("Missing.json", LoadRange("scene_range"));
                Assert.True(Active("LevelGun (1)") && Active("Axe"));
                GameLoop.RunFrames(1);
            }
            finally { Preferences.replacementConfigFile = "Rules.json"; }
        }

        /// <summary>
        /// Invoke copies out values back into the array it is given, which is why callers pass an
        /// array and then read its last slot.
        /// </summary>
        private static object Call(string method, params object[] arguments) =>
            typeof(ItemReplacer).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
        /// <summary>
        /// Builds an item named Custom from (name, weight) pairs in order, with an empty third
        /// list.
        /// </summary>
        private static Item Rules(params (string name, int weight)[] rules) =>
            new("Custom", rules.Select(r => new Replacement(r.name, r.weight)).ToList(), new List<string>());

        [Fact]
        public void ReplacementRules()
        {
            // The exact name Rifle wins even though it comes last, so the out replacement has
            // weight 5, not 2 or 7; the " (12)" suffix on the object name does not stop the match.
            object[] arguments = { Rules(("RANDOM_GUN", 2), ("RANDOM_HEAVY", 7), ("Rifle", 5)), "Rifle (12)", Weight.Heavy, null };
            Assert.True((bool)Call("GunHasReplacement", arguments));
            Assert.Equal(5, ((Replacement)arguments[3]).weight);
            // With no exact-name rule, the result is the RANDOM_HEAVY entry (7), not RANDOM_GUN
            // (2).
            arguments = new object[] { Rules(("RANDOM_HEAVY", 7), ("RANDOM_GUN", 2)), "Rifle", Weight.Heavy, null };
            Assert.True((bool)Call("GunHasReplacement", arguments));
            Assert.Equal(7, ((Replacement)arguments[3]).weight);
            // A RANDOM_LIGHT rule does not match a Heavy gun, so there is no replacement.
            Assert.False((bool)Call("GunHasReplacement", Rules(("RANDOM_LIGHT", 1)), "Rifle", Weight.Heavy, null));
            // "Axe [2]" still matches the Axe rule, giving weight 4 over RANDOM_MELEE's 3.
            arguments = new object[] { Rules(("RANDOM_MELEE", 3), ("Axe", 4)), "Axe [2]", null };
            Assert.True((bool)Call("MeleeHasReplacement", arguments));
            Assert.Equal(4, ((Replacement)arguments[2]).weight);

            foreach (string prop in new[] { "prop_brick", "dest_bottle", "Bottle_chunk", "WoodG3", "dest_plant", "Props_Brick", "dest_vase", "dest_clayPot" })
            {
                // Each listed prop name with a " (3)" suffix must be rejected as melee, while a
                // plain Axe is accepted.
                Assert.False((bool)Call("IsValidMelee", prop + " (3)"));
            }
            Assert.True((bool)Call("IsValidMelee", "Axe"));
        }
    }
}
