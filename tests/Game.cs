using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CustomItemsFramework;
using Stubs;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomItemsFramework.Tests
{
    /// <summary>
    /// Starts the mod once in a game folder copied from Data/, then loads level 0 and the range
    /// level, so that the items are registered on the second level load, as in the game.
    /// </summary>
    public class Game
    {
        public readonly string startOutput;
        public readonly string secondLoadOutput;
        public readonly List<string> heardOnSecondLoad = new();

        public Game()
        {
            string folder = Path.Combine(Path.GetTempPath(), "custom-items-" + Guid.NewGuid());
            string data = Path.Combine(AppContext.BaseDirectory, "Data");
            foreach (string file in Directory.GetFiles(data, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(folder, Path.GetRelativePath(data, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            Directory.SetCurrentDirectory(folder);
            startOutput = Capture(() => GameLoop.StartMod(typeof(CustomItemsMod).Assembly));
            GameLoop.LoadLevel(0);
            CustomItemsMod.OnItemAdded += Heard;
            secondLoadOutput = Capture(() => GameLoop.LoadLevel(1, "scene_range.json"));
            CustomItemsMod.OnItemAdded -= Heard;
        }

        private void Heard(GameObject prefab) => heardOnSecondLoad.Add(prefab.name);

        public static string Capture(Action action)
        {
            TextWriter console = System.Console.Out;
            StringWriter writer = new();
            System.Console.SetOut(writer);
            try { action(); }
            finally { System.Console.SetOut(console); }
            return writer.ToString();
        }

        /// <summary>An empty scene: level 0, which the mod leaves alone.</summary>
        public static void EmptyLevel() => GameLoop.LoadLevel(0);

        public static GameObject Object(string path) => GameLoop.Find(path);

        /// <summary>Puts a chain of marker objects, one for each name of the path, under the item.</summary>
        public static void AddMarker(GameObject item, string path)
        {
            Transform parent = item.transform;
            foreach (string name in path.Split('/'))
            {
                GameObject marker = new(name);
                marker.transform.parent = parent;
                parent = marker.transform;
            }
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<Game> { }
}
