/*
 * Checks what the first game start loaded from the bundle files and what the mod exposes
 * afterwards. Covers the per-bundle log lines, the spawn menu entries with their category and pool
 * amount, lookup of a copy by title, the OnItemAdded event, the preferences file, the version line
 * and ItemSettings parsing. startOutput and heardOnSecondLoad are recorded once by the shared Game
 * fixture, so these tests only read them. Only the last test builds objects of its own.
 */
using System.IO;
using System.Linq;
using BoneworksModdingToolkit;
using StressLevelZero.Data;
using Stubs;
using UnityEngine;
using Xunit;

namespace CustomItemsFramework.Tests
{
    [Collection("Game")]
    public class LoadingTests
    {
        private readonly Game game;
        public LoadingTests(Game game) => this.game = game;

        [Fact]
        public void LoadsEveryBundleButIgnoredFoldersAndLogsTheOutcome()
        {
            // The expected path uses the platform's separator, so the check holds on both Windows
            // and Unix paths.
            string sep = Path.DirectorySeparatorChar.ToString();
            Assert.Contains("6/7 in weapons.melon", game.startOutput);
            Assert.Contains($"4/4 in more{sep}settings.melon", game.startOutput);
            Assert.Contains("1/1 in legacy.melon", game.startOutput);
            Assert.Contains("Failed to load broken.melon", game.startOutput);
            // The file sits in a folder that loading skips, so its name must not appear even in a
            // failure line.
            Assert.DoesNotContain("skipped.melon", game.startOutput);
            // The item "Bad" throws on its Category marker; logExceptions prints why.
            Assert.Contains("FormatException", game.startOutput);
            // Indented lines list the loaded items, as Category/Name where a category is known and
            // as the bare name for PistolMag.
            Assert.Contains("    - Guns/Pistol", game.startOutput);
            Assert.Contains("    - Melee/Sword", game.startOutput);
            Assert.Contains("    - PistolMag", game.startOutput);
            // The item from the legacy bundle gets pool amount 10 and stays visible in the spawn
            // menu.
            Assert.Contains(ItemLoading.itemDatas, i => i.title == "Funny Gun" && i.poolAmount == 10 && !i.hideInSpawnMenu);
        }

        [Fact]
        public void SpawnMenuListsVisibleItemsWithCategoryAndPoolAmount()
        {
            // ToDictionary throws on a repeated title, so this also requires each visible title to
            // appear only once.
            var menu = SpawnMenu.entries.ToDictionary(e => e.title);
            Assert.Equal((CategoryFilters.GUNS, 4), (menu["Pistol"].category, menu["Pistol"].poolAmount));
            // Without a Category marker the first child of the item's last child gives it.
            Assert.Equal((CategoryFilters.MELEE, 10), (menu["Sword"].category, menu["Sword"].poolAmount));
            Assert.Equal((CategoryFilters.MELEE, 3), (menu["Knife"].category, menu["Knife"].poolAmount));
            // Without markers or children the defaults stay.
            Assert.Equal((CategoryFilters.GUNS, 10), (menu["Bare"].category, menu["Bare"].poolAmount));
            // An ItemSettings entry without markers gives GUNS and 10.
            Assert.Equal((CategoryFilters.GUNS, 10), (menu["Plain"].category, menu["Plain"].poolAmount));
            // PistolMag is logged as loaded yet left out of the menu; Bad failed to load at all.
            Assert.DoesNotContain("PistolMag", menu.Keys);
            Assert.DoesNotContain("Hidden", menu.Keys);
            Assert.DoesNotContain("Unlisted", menu.Keys);
            Assert.DoesNotContain("Bad", menu.Keys);

            // Emptying the level first means the lookup below can only find the clone made here.
            Game.EmptyLevel();
            // Cloning the stored prefab and activating it must bring its child Tip along.
            Object.Instantiate(menu["Sword"].prefab).SetActive(true);
            Assert.NotNull(Game.Object("Sword(Clone)/Tip"));
        }

        [Fact]
        public void GetCustomItemReturnsAnActiveCopyByTitleInAnyCase()
        {
            // Mixed case still finds Pistol, since the title match ignores case.
            GameObject copy = CustomItemsMod.GetCustomItem("pIsToL");
            Assert.Equal("Pistol(Clone)", copy.name);
            Assert.True(copy.activeInHierarchy);
            // The result is a new copy, not the stored prefab, so changing it leaves the loaded
            // item alone.
            Assert.NotSame(ItemLoading.itemDatas.First(i => i.title == "Pistol").gameObject, copy);
            // An unknown title gives null rather than an exception.
            Assert.Null(CustomItemsMod.GetCustomItem("No such item"));
        }

        [Fact]
        public void OnItemAddedHearsEveryItemOnTheSecondLevelLoad()
        {
            // Both sides are sorted because only the set of object names matters, not the order of
            // the events; these are object names, not titles.
            Assert.Equal(ItemLoading.itemDatas.Select(i => i.gameObject.name).OrderBy(n => n), game.heardOnSecondLoad.OrderBy(n => n));
            Assert.Contains("OldGun", game.heardOnSecondLoad);
        }

        [Fact]
        public void PreferencesAreReadFromTheFileThatTheFirstStartCompletes()
        {
            // The file that the first start wrote to disk must hold these written values.
            string prefs = File.ReadAllText(Path.Combine("UserData", "modprefs.ini"));
            Assert.Contains("logLoadedBundles = true", prefs);
            Assert.Contains("debugMode = false", prefs);
            Assert.Contains("dave = false", prefs);
            Assert.Contains("replacementConfigFile = Rules.json", prefs);
            // These four preferences are checked as loaded values, all of them true.
            Assert.True(Preferences.logExceptions && Preferences.useVerboseLogging && Preferences.itemReplacement && Preferences.logFailedBundles);
        }

        [Fact]
        public void VersionCheckLogsTheVersionAndThePage()
        {
            // The start log must carry the version line and the page the version check names.
            Assert.Contains("[Custom Items Framework] Version 1.4.1", game.startOutput);
            Assert.Contains("https://bonetome.com/boneworks/code/95/", game.startOutput);
        }

        [Fact]
        public void ItemSettingsPoolAmountThatIsNoNumberGivesTen()
        {
            // A PoolAmount marker whose last part is no number must fall back to 10 rather than
            // throw.
            GameObject parent = new("CustomItems"), item = new("Gun");
            Game.AddMarker(parent, "ItemSettings/Gun/PoolAmount/many");
            Assert.Equal(10, ItemSettingsManager.GetItemSettings(parent, item).poolAmount);
        }
    }
}
