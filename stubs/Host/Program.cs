/*
 * Stand-in for MelonLoader and the game: run from a game folder (the current folder, holding
 * UserData/), it loads the mods in Mods/ and starts them, then reads one command a line from
 * standard input until "quit" or its end. The commands are listed in the README.
 */
using System;
using System.Globalization;
using System.Linq;
using BoneworksModdingToolkit;
using Stubs;
using StressLevelZero.Props.Weapons;
using UnityEngine;
using UnityEngine.UI;

// Each line is trimmed and split at its first space: the first word picks the command and the
// rest, or "", is its argument; a blank line yields no word and does nothing.
GameLoop.LoadMods("Mods");
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    string argument = words.Length > 1 ? words[1] : "";
    switch (words.FirstOrDefault())
    {
        case "level":
            string[] level = argument.Split(' ', 2);
            GameLoop.LoadLevel(int.Parse(level[0]), level.Length > 1 ? level[1] : null);
            break;
        case "menu":
            foreach (SpawnMenu.Entry entry in SpawnMenu.entries) Console.WriteLine($"{entry.category} {entry.title} {entry.poolAmount}");
            break;
        case "spawn":
            SpawnMenu.Entry spawned = SpawnMenu.entries.FirstOrDefault(e => e.title == argument);
            if (spawned == null) Console.WriteLine("No menu entry " + argument);
            else UnityEngine.Object.Instantiate(spawned.prefab).SetActive(true);
            break;
        case "wait":
            GameLoop.RunFrames(int.Parse(argument));
            break;
        case "scene":
            foreach ((string path, GameObject gameObject) in GameLoop.SceneObjects())
            {
                Transform transform = gameObject.transform;
                string shown = gameObject.GetComponent<Text>() is Text text ? $" \"{text.text}\"" : "";
                Console.WriteLine($"{path} {transform.position} {transform.rotation.eulerAngles} {transform.localScale}{shown}");
            }
            break;
        case "fire":
            string[] fire = argument.Split(' ');
            Gun gun = GameLoop.Find(fire[0])?.GetComponent<Gun>();
            if (gun == null) Console.WriteLine("No gun " + fire[0]);
            else GameLoop.Fire(gun, fire.Length > 1 ? int.Parse(fire[1], CultureInfo.InvariantCulture) : 1);
            break;
        case "grab":
            GameObject grabbed = GameLoop.Find(argument);
            if (grabbed == null) Console.WriteLine("No object " + argument);
            else GameLoop.Grab(grabbed);
            break;
        case null:
            break;
        default:
            Console.WriteLine("Unknown command " + words[0]);
            break;
    }
}
