/*
 * Tests the custom guns by firing and grabbing them through GameLoop and reading what the game
 * prints: it counts "shot " lines and matches the scales printed after "flare" and "casing". Items
 * come from CustomItemsMod.GetCustomItem, and marker child objects added with Game.AddMarker, or
 * edited gun fields, change how a gun fires. All tests share the Game fixture of the "Game"
 * collection, and each one starts by loading the empty level 0.
 */
using System;
using System.Linq;
using StressLevelZero.Props.Weapons;
using Stubs;
using UnityEngine;
using Xunit;

namespace CustomItemsFramework.Tests
{
    [Collection("Game")]
    public class FiringTests
    {
        public FiringTests(Game game) => Game.EmptyLevel();

        /// <summary>
        /// Fire returns everything printed while the gun fires for the given number of frames.
        /// Shots counts only the lines that begin with "shot ".
        /// </summary>
        private static string Fire(GameObject gun, int frames = 1) => Game.Capture(() => GameLoop.Fire(gun.GetComponent<Gun>(), frames));
        private static int Shots(Action action) => Game.Capture(action).Split('\n').Count(l => l.StartsWith("shot "));

        [Fact]
        public void MuzzleFlashMarkersAndCasingScale()
        {
            GameObject pistol = CustomItemsMod.GetCustomItem("Pistol");
            string shot = Fire(pistol);
            Assert.Contains("flare (1, 1, 1)", shot);
            Assert.Contains("casing (0.5, 0.5, 2)", shot);
            pistol.GetComponent<Gun>().isSilenced = true;
            Assert.Contains("flare (0.15, 0.15, 0.15)", Fire(pistol));
            Game.AddMarker(pistol, "ForceMuzzleFlash");
            Assert.Contains("flare (1, 1, 1)", Fire(pistol));
            // SilencedMuzzleFlash wins over ForceMuzzleFlash, and NoMuzzleFlash over both.
            Game.AddMarker(pistol, "SilencedMuzzleFlash");
            Assert.Contains("flare (0.15, 0.15, 0.15)", Fire(pistol));
            Game.AddMarker(pistol, "NoMuzzleFlash");
            shot = Fire(pistol);
            // NoMuzzleFlash removes the flare but the shot itself still happens.
            Assert.Contains("shot Pistol(Clone)", shot);
            Assert.DoesNotContain("flare", shot);
            // A Burst fired next gets a casing of scale one, so the Pistol's casing scale is not
            // carried over to another gun.
            Assert.Contains("casing (1, 1, 1)", Fire(CustomItemsMod.GetCustomItem("Burst")));
        }

        [Fact]
        public void AShotWithoutACasingLeavesNoScaleForTheNextCasing()
        {
            GameObject pistol = CustomItemsMod.GetCustomItem("Pistol");
            // With no cartridge type no casing is printed, and the next gun's casing is still of
            // scale one.
            pistol.GetComponent<Gun>().chamberedCartridge.ammoVariables.cartridgeType = Cartridge.AmmoVariables.CartridgeType.None;
            Assert.DoesNotContain("casing", Fire(pistol));
            Assert.Contains("casing (1, 1, 1)", Fire(CustomItemsMod.GetCustomItem("Burst")));
        }

        [Fact]
        public void InstantiateOnFirePutsCopiesIntoTheScene()
        {
            GameObject pistol = CustomItemsMod.GetCustomItem("Pistol");
            pistol.transform.position = new Vector3(1, 2, 3);
            Fire(pistol);
            Fire(pistol);
            // Each shot leaves its own clone in the scene, so two shots give two sparks. The
            // unrotated pistol at (1, 2, 3) puts each spark one unit further along Z, at (1, 2,
            // 4).
            var sparks = GameLoop.SceneObjects().Where(o => o.path == "Spark(Clone)").ToList();
            Assert.Equal(2, sparks.Count);
            Assert.All(sparks, s => Assert.Equal("(1, 2, 4)", s.gameObject.transform.position.ToString()));
        }

        [Fact]
        public void GrabActionsCallSetAndToggle()
        {
            GameObject pistol = CustomItemsMod.GetCustomItem("Pistol");
            Gun gun = pistol.GetComponent<Gun>();
            gun._isSlideGrabbed = true;
            // A single grab sets ammo, silencer and automatic mode, releases the slide and prints
            // a warning.
            string grabbed = Game.Capture(() => GameLoop.Grab(pistol));
            Assert.Equal(3, pistol.transform.Find("Mag").GetComponent<Magazine>().ammoCount);
            Assert.True(gun.isSilenced);
            Assert.True(gun.isAutomatic);
            Assert.False(gun._isSlideGrabbed);
            Assert.Contains("[Warning]", grabbed);
            GameLoop.Grab(pistol);
            // A second grab turns the silencer off again, so the silencer is toggled while the
            // other values are only set.
            Assert.False(gun.isSilenced);
        }

        [Fact]
        public void BurstFiresItsCountThenWaitsItsTimeout()
        {
            Gun burst = CustomItemsMod.GetCustomItem("Burst").GetComponent<Gun>();
            // Running 11 frames after the trigger lets the whole burst of three go off.
            Assert.Equal(3, Shots(() => { GameLoop.Fire(burst); GameLoop.RunFrames(11); }));
            // 0.18 s after the burst's last shot the default 0.25 s timeout still blocks it.
            Assert.Equal(0, Shots(() => { GameLoop.Fire(burst); GameLoop.RunFrames(4); }));
            // Once those 11 more frames have passed, the timeout has run out and a full burst
            // fires again.
            Assert.Equal(3, Shots(() => { GameLoop.Fire(burst); GameLoop.RunFrames(11); }));

            GameObject timed = CustomItemsMod.GetCustomItem("Burst");
            // The marker chain is an object named BurstTimeout with a child named 100, which makes
            // the timeout shorter.
            Game.AddMarker(timed, "BurstTimeout/100");
            Gun timedGun = timed.GetComponent<Gun>();
            Assert.Equal(3, Shots(() => { GameLoop.Fire(timedGun); GameLoop.RunFrames(8); }));
            // Only 8 frames after the burst, one more trigger pull is no longer blocked; no frames
            // run afterwards, so only its first shot lands.
            Assert.Equal(1, Shots(() => GameLoop.Fire(timedGun)));
        }

        [Fact]
        public void BurstStopsWhenTheGunRunsDry()
        {
            GameObject burst = CustomItemsMod.GetCustomItem("Burst");
            Gun gun = burst.GetComponent<Gun>();
            burst.transform.Find("Mag").GetComponent<Magazine>().ammoCount = 1;
            // With one round left in the magazine, the burst ends after two shots instead of
            // three.
            Assert.Equal(2, Shots(() => { GameLoop.Fire(gun); GameLoop.RunFrames(20); }));
            gun.chamberedCartridge = new Cartridge();
            // Putting a fresh cartridge in the chamber after the gun ran dry does not restart the
            // stopped burst.
            Assert.Equal(0, Shots(() => GameLoop.RunFrames(20)));
        }

        [Fact]
        public void FireModeGripSwitchesBetweenAutoAndSemi()
        {
            Gun auto = CustomItemsMod.GetCustomItem("Switch").GetComponent<Gun>();
            // Held for 10 frames, a Switch in automatic mode fires 4 times.
            Assert.Equal(4, Shots(() => GameLoop.Fire(auto, 10)));

            // A new Switch is used so that the first gun's state does not affect this one.
            Gun gun = CustomItemsMod.GetCustomItem("Switch").GetComponent<Gun>();
            GameObject grip = gun.transform.Find("FireModeGrip").gameObject;
            Assert.Equal(1, Shots(() => GameLoop.Fire(gun)));
            Assert.Contains("click", Game.Capture(() => GameLoop.Grab(grip)));
            // After the click the grip has switched to semi, and holding for 5 frames gives a
            // single shot.
            Assert.Equal(1, Shots(() => GameLoop.Fire(gun, 5)));
            GameLoop.Grab(grip);
            // Grabbing the grip again goes back to automatic, so 5 frames give two shots.
            Assert.Equal(2, Shots(() => GameLoop.Fire(gun, 5)));
        }
    }
}
