/*
 * Checks what a level load does through the stubbed game loop: skins put their materials on level
 * objects of the same name, debug mode re-reads the bundle folder on every load, and the
 * disclaimer canvas appears once and survives later loads. All tests share the "Game" collection
 * fixture, so they run against one started game, one after another. Each test that changes a
 * preference or writes a file puts it back in a finally block, because later tests see the same
 * state.
 */
using System.IO;
using System.Linq;
using BoneworksModdingToolkit;
using Stubs;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace CustomItemsFramework.Tests
{
    [Collection("Game")]
    public class LevelLoadTests
    {
        /// <summary>
        /// Shared fixture whose startOutput holds the log text written during the one game start.
        /// </summary>
        private readonly Game game;
        public LevelLoadTests(Game game) => this.game = game;

        /// <summary>
        /// Single throws if the renderer has no material or more than one, so a skin that adds a
        /// second material fails here too.
        /// </summary>
        private static Material Skin(string path) => Game.Object(path).GetComponent<Renderer>().materials.Single();

        [Fact]
        public void SkinsReskinLevelObjectsOfTheirName()
        {
            Assert.Contains("1 skins in walls.melon", game.startOutput);
            Assert.Contains("Failed to load skins from broken.melon", game.startOutput);
            // The skin checks come after this load, so the materials are expected to be swapped
            // when a level loads.
            GameLoop.LoadLevel(3, "scene_range.json");
            Assert.Equal("Brick", Skin("Wall").name);
            // Compared by reference, so the skin's material must carry the very shader object that
            // Shader.Find returns.
            Assert.Same(Shader.Find("Standard"), Skin("Wall").shader);
            // With only one skin loaded, Floor is expected to keep its own material, named Plain.
            Assert.Equal("Plain", Skin("Floor").name);
        }

        [Fact]
        public void DebugModeReloadsTheBundlesOnEachLevelLoad()
        {
            string extra = Path.Combine("UserData", "CustomItems", "extra.melon");
            // Set before the load so that the load re-reads the bundles; the finally block clears
            // it for the other tests.
            Preferences.debugMode = true;
            try
            {
                // A minimal bundle holding one item, Extra, in the folder the mod scans.
                File.WriteAllText(extra, "{\"CustomItems.prefab\": {\"name\": \"CustomItems\", \"children\": [{\"name\": \"Extra\", \"children\": [{\"name\": \"Category\", \"children\": [{\"name\": \"6\"}]}]}]}}");
                int heard = 0;
                // Counts OnItemAdded calls; the handler is removed right after the load so the
                // second load below adds nothing.
                System.Action<GameObject> listener = item => heard++;
                CustomItemsMod.OnItemAdded += listener;
                GameLoop.LoadLevel(4);
                CustomItemsMod.OnItemAdded -= listener;
                Assert.Contains(SpawnMenu.entries, e => e.title == "Extra");
                // The count equals every loaded item, not one, so a debug reload raises the event
                // for old items as well as the new one.
                Assert.Equal(ItemLoading.itemDatas.Count, heard);

                // After the file is gone, the next load must drop Extra but still list the items
                // of the other bundles.
                File.Delete(extra);
                GameLoop.LoadLevel(4);
                Assert.DoesNotContain(SpawnMenu.entries, e => e.title == "Extra");
                Assert.Contains(SpawnMenu.entries, e => e.title == "Pistol");
                // The legacy bundle is unloaded too, so it loads again.
                Assert.Contains(SpawnMenu.entries, e => e.title == "Funny Gun");
            }
            finally
            {
                Preferences.debugMode = false;
                // Deletes again in case an assert failed before the first delete; File.Delete does
                // not throw when the file is already gone.
                File.Delete(extra);
            }
        }

        [Fact]
        public void DisclaimerShowsOnOneCanvasKeptAcrossLevels()
        {
            // Two loads in a row, so a second canvas would show up as a second Text and make
            // Single throw.
            GameLoop.LoadLevel(5);
            GameLoop.LoadLevel(5);
            Text text = Object.FindObjectsOfType<Text>().Single();
            Assert.Equal("NOT ALL WEAPONS/ITEMS ARE OFFICIAL", text.text);
            Assert.Equal(Color.red, text.color);
            Assert.Equal(TextAnchor.LowerRight, text.alignment);

            // With the kept canvas destroyed, a new Text could only come from this load, so an
            // empty result shows that dave turns the disclaimer off.
            Object.Destroy(Game.Object("DisclaimerCanvas"));
            Preferences.dave = true;
            try
            {
                GameLoop.LoadLevel(5);
                Assert.Empty(Object.FindObjectsOfType<Text>());
            }
            finally { Preferences.dave = false; }
        }
    }
}
