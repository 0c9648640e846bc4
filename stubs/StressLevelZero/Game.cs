/*
 * Stand-in for the game's own types (StressLevelZero.*): guns with their magazines and cartridges,
 * melee weapons, grips, the pool spawner and the scene manager. What a player would see or hear of
 * a shot, a muzzle flare, a casing or a dry-fire click is printed as one short line each.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using StressLevelZero.Combat;
using StressLevelZero.Data;
using StressLevelZero.Interaction;
using StressLevelZero.Pool;
using Stubs;
using UnityEngine;
using UnityEngine.Events;

namespace StressLevelZero.Data
{
    public enum CategoryFilters { NONE, AMMO, MELEE, PROPS, NPCS, VEHICLES, GADGETS, GUNS, TOOLS }

    public class MagazineData
    {
        public Weight weight { get; set; }
        /// <summary>How many rounds a full magazine holds.</summary>
        public int rounds { get; set; }
        public SpawnableObject spawnableObject { get; set; }
    }

    public class SpawnableObject
    {
        public string title { get; set; }
        public GameObject prefab { get; set; }
    }
}

namespace StressLevelZero.Combat
{
    public enum Weight { Light, Medium, Heavy }

    public class StabSlash : MonoBehaviour
    {
        public class StabPoint
        {
            public Transform pointTran { get; set; }
        }
        public List<StabPoint> stabPoints { get; set; } = new();
    }
}

namespace StressLevelZero.Interaction
{
    public class Grip : MonoBehaviour { }

    public class GripEvents : MonoBehaviour
    {
        public UnityEvent AttachedEvent { get; set; } = new();
    }

    /// <summary>The player's hand.</summary>
    public class Hand
    {
        /// <summary>Grabs the object, invoking the attached event of its GripEvents.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AttachObject(GameObject objectToAttach)
        {
            GripEvents gripEvents = objectToAttach.GetComponent<GripEvents>();
            if (gripEvents != null) gripEvents.AttachedEvent.Invoke();
        }
    }
}

namespace StressLevelZero.Utilities
{
    public static class BoneworksSceneManager
    {
        public static string GetCurrentSceneName() => GameLoop.sceneName;
    }
}

namespace StressLevelZero.Pool
{
    public static class PoolSpawner
    {
        public enum MuzzleFlareType { Default }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnMuzzleFlare(Vector3 Position, Quaternion Direction, MuzzleFlareType muzzleFlareType) =>
            SpawnMuzzleFlare(Position, Direction, Vector3.one, muzzleFlareType);
        public static void SpawnMuzzleFlare(Vector3 Position, Quaternion Direction, Vector3 scale, MuzzleFlareType muzzleFlareType) =>
            GameLoop.Show($"flare {scale}");

        /// <summary>A pooled casing, kept out of the scene's listing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Props.Weapons.CaseEject SpawnBulletCasing(Vector3 position, Quaternion rotation)
        {
            GameObject casing = new("BulletCasing", false);
            casing.transform.localPosition = position;
            casing.transform.localRotation = rotation;
            return casing.AddComponent<Props.Weapons.CaseEject>();
        }
    }
}

namespace StressLevelZero.Props.Weapons
{
    public class CaseEject : MonoBehaviour { }

    public class Cartridge
    {
        public class AmmoVariables
        {
            public enum CartridgeType { None, Pistol, Rifle }
            public CartridgeType cartridgeType { get; set; }
        }
        public AmmoVariables ammoVariables { get; set; } = new();
    }

    public class Magazine : MonoBehaviour
    {
        public int ammoCount { get; set; }
        public MagazineData magazineData { get; set; }
        public Grip grip { get; set; }
        public int GetAmmoCount() => ammoCount;
        /// <summary>Refills the magazine to its data's rounds.</summary>
        public void ResetMagazine() => ammoCount = magazineData.rounds;
    }

    public class MagazineSocket : MonoBehaviour
    {
        /// <summary>The magazine in the socket, or null.</summary>
        public Magazine magazine { get; set; }
        /// <summary>The data of the magazines the socket takes.</summary>
        public MagazineData magazineData { get; set; }
        public bool hasMagazine => magazine != null;
        public Magazine GetMagazine() => magazine;
    }

    public class GunSFX : MonoBehaviour
    {
        public void DryFire() => GameLoop.Show("click");
    }

    public class Gun : MonoBehaviour
    {
        public Transform firePointTransform { get; set; }
        public Transform shellSpawnTransform { get; set; }
        public Cartridge chamberedCartridge { get; set; }
        public MagazineSocket magazineSocket { get; set; }
        public MagazineData overrideMagazine { get; set; }
        public Grip triggerGrip { get; set; }
        public GunSFX gunSFX { get; set; }
        public bool isSilenced { get; set; }
        public bool isAutomatic { get; set; }
        public bool _isSlideGrabbed { get; set; }
        internal bool triggerPulled, triggerHeld;
        private int lastShotFrame = -1;

        /// <summary>Called by the game loop each frame: a pull fires once, a held trigger of an automatic gun every frame.</summary>
        internal void OnTrigger()
        {
            if (triggerPulled || triggerHeld && isAutomatic) Fire();
            triggerPulled = false;
        }

        /// <summary>Shoots when the slide is free and a round is chambered, at most once a frame.</summary>
        public void Fire()
        {
            if (_isSlideGrabbed || chamberedCartridge == null || lastShotFrame == Time.frameCount) return;
            lastShotFrame = Time.frameCount;
            OnFire();
        }

        /// <summary>Spawns the flare and the casing, then chambers the next round from the magazine, or none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnFire()
        {
            GameLoop.Show("shot " + name);
            if (firePointTransform != null) PoolSpawner.SpawnMuzzleFlare(firePointTransform.position, firePointTransform.rotation, PoolSpawner.MuzzleFlareType.Default);
            if (shellSpawnTransform != null && chamberedCartridge.ammoVariables.cartridgeType != Cartridge.AmmoVariables.CartridgeType.None)
            {
                CaseEject casing = PoolSpawner.SpawnBulletCasing(shellSpawnTransform.position, shellSpawnTransform.rotation);
                GameLoop.Show($"casing {casing.transform.localScale}");
            }
            Magazine magazine = magazineSocket != null ? magazineSocket.GetMagazine() : null;
            if (magazine != null && magazine.ammoCount > 0) magazine.ammoCount--;
            else chamberedCartridge = null;
        }

        public void SlideGrabbedReleased() => _isSlideGrabbed = false;
    }

    public class SpawnGun : Gun { }
    public class BalloonGun : Gun { }
}
