/*
 * Adds burst, automatic and semi-automatic fire modes to custom guns that carry a child object
 * named by burstFireObjName or toggleGripObjName. Registering an item records the gun's name. The
 * first such gun also hooks gun firing and starts a repeating check. A GunInfo is created the
 * first time a matching gun fires. The fire hook counts shots and sets the gun's isAutomatic flag,
 * OnUpdate fires extra shots during a burst and holds the slide during the timeout after it, and
 * the coroutine ends bursts when ammo runs out. All state lives in static lists shared by these
 * paths.
 */
using CustomItemsFramework.FireModes;
using BoneworksModdingToolkit;
using BoneworksModdingToolkit.BoneHook;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using StressLevelZero.Props.Weapons;
using StressLevelZero.Interaction;

namespace CustomItemsFramework.FireModes
{
    /// <summary>
    /// Burst comes first, so it is also the default value of any FireMode field that has not been
    /// assigned.
    /// </summary>
    public enum FireMode
    {
        Burst,
        Auto,
        Semi
    }

    static class FireModesController
    {
        /// <summary>
        /// Set when the first fire-mode gun is registered; it stops GunHooks.OnGunFire from being
        /// subscribed and CheckToStopBursts from being started more than once, and keeps OnUpdate
        /// idle until then.
        /// </summary>
        private static bool isEnabled = false;

        /// <summary>
        /// Registered item names; live guns are matched against these by substring, so an instance
        /// named "Rifle (1)" matches an entry "Rifle".
        /// </summary>
        private static List<string> gunNames = new List<string>();
        /// <summary>
        /// Per-instance state, added only when a matching gun fires for the first time and removed
        /// once its Gun is destroyed.
        /// </summary>
        private static List<GunInfo> guns = new List<GunInfo>();

        // Object names for burst and toggle fire customization
        public static string burstFireObjName = "BurstFiring";
        public static string burstTimeoutObjName = "BurstTimeout";
        public static string toggleGripObjName = "FireModeGrip";

        /// <summary>
        /// Subscribing here means only items registered after this call are seen by
        /// CustomItemsMod_OnItemAdded.
        /// </summary>
        public static void OnApplicationStart()
        {
            CustomItemsMod.OnItemAdded += CustomItemsMod_OnItemAdded;
        }

        // Handle burst fire. Dont allow guns to be auto if they are burst and have shot enough times
        public static void OnUpdate()
        {
            if (!isEnabled)
                return;

            // Iterates backwards so RemoveAt does not skip the entry after a removed one;
            // destroyed Unity objects compare equal to null.
            for (int i = guns.Count - 1; i >= 0; i--)
            {
                if (guns[i].gun == null)
                {
                    guns.RemoveAt(i);
                    continue;
                }

                if (guns[i].curFireMode == FireMode.Burst)
                {
                    // While a burst is in progress, fires the gun every frame until the fire hook
                    // counts the final shot and clears shouldFire.
                    if (guns[i].shouldFire)
                    {
                        guns[i].gun.Fire();
                    }

                    // During the timeout after a burst the slide stays marked as grabbed; once
                    // Time.time passes timeToAllowFire, SlideGrabbedReleased is called on every
                    // frame the gun stays in burst mode.
                    if (guns[i].timeToAllowFire > Time.time)
                        guns[i].gun._isSlideGrabbed = true;
                    else
                        guns[i].gun.SlideGrabbedReleased();
                }
            }
        }

        // Check through all guns at the end of each burst to see if there is shoud be any changes
        private static IEnumerator CheckToStopBursts()
        {
            // Runs every 0.15 seconds: after the wait it checks all guns and then starts a fresh
            // copy of itself, so once started the loop keeps going.
            yield return new WaitForSeconds(0.15f);

            for(int i = guns.Count - 1; i >= 0; i--)
            {
                if(guns[i].gun == null)
                {
                    guns.RemoveAt(i);
                    continue;
                }

                if (guns[i].curFireMode == FireMode.Burst)
                {
                    // Add one last safety to check ammo in all guns
                    // Not all ammo counters will count down correctly
                    if (guns[i].gun.overrideMagazine == null)
                    {
                        // Only applies with no chambered round: a missing or empty magazine
                        // cancels the burst so OnUpdate stops calling Fire.
                        if (guns[i].gun.chamberedCartridge == null && guns[i].gun.magazineSocket != null)
                            if (!guns[i].gun.magazineSocket.hasMagazine || (guns[i].gun.magazineSocket.hasMagazine && guns[i].gun.magazineSocket.GetMagazine().GetAmmoCount() == 0))
                                guns[i].shouldFire = false;
                    }

                    // Not burst anymore, set back to analog settings if there are any
                    if (!guns[i].shouldFire)
                    {
                        // Resets the count and automatic flag for any burst gun not mid-burst, so
                        // the next trigger pull starts a full burst.
                        guns[i].timesFired = 0;
                        guns[i].gun.isAutomatic = false;
                    }
                }
            }

            MelonLoader.MelonCoroutines.Start(CheckToStopBursts());
        }

        // Add necessary gun info
        private static void CustomItemsMod_OnItemAdded(GameObject obj)
        {
            // Only items carrying one of the marker children are tracked; Find with a plain name
            // looks at direct children only.
            if (obj.transform.Find(burstFireObjName) || obj.transform.Find(toggleGripObjName))
            {
                Gun gun = obj.GetComponent<Gun>();
                if (gun != null)
                {
                    // Names are added without checking for duplicates.
                    gunNames.Add(gun.name);

                    if (!isEnabled)
                    {
                        GunHooks.OnGunFire += GunHooks_OnGunFire;
                        MelonLoader.MelonCoroutines.Start(CheckToStopBursts());
                        isEnabled = true;
                    }
                }
            }
        }

        private static void GunHooks_OnGunFire(Gun gun)
        {
            if (!ListContainsName(gun.name))
                return;

            // The GunInfo constructor reads the marker objects and attaches the grip listener, so
            // this setup happens on the gun's first shot, not at registration.
            GunInfo gunInfo = GetGunInfo(gun);
            if (gunInfo == null)
            {
                gunInfo = new GunInfo(gun);
                guns.Add(gunInfo);
            }

            if (gunInfo.curFireMode == FireMode.Burst)
            {
                // Worked example with burstAmount 3: shots one and two give counts 1 and 2, both
                // below 3, so the gun stays automatic; shot three gives 3, which ends the burst,
                // resets the count and starts the timeout.
                gunInfo.shouldFire = (++gunInfo.timesFired < gunInfo.burstAmount);
                if (gunInfo.shouldFire)
                {
                    gunInfo.gun.isAutomatic = true;
                }
                else
                {
                    gunInfo.timesFired = 0;
                    gunInfo.gun.isAutomatic = false;
                    gunInfo.timeToAllowFire = Time.time + gunInfo.burstTimeout;
                }
            }
            else
            {
                // Auto makes the gun automatic and Semi clears the flag.
                gunInfo.gun.isAutomatic = (gunInfo.curFireMode == FireMode.Auto);
            }
        }

        // Check if gun is managed
        private static bool ListContainsName(string name)
        {
            // Substring test: the live name must contain a registered name.
            for (int i = 0; i < gunNames.Count; i++)
            {
                if (name.Contains(gunNames[i]))
                    return true;
            }

            return false;
        }

        // Get current gun class
        private static GunInfo GetGunInfo(Gun gun)
        {
            // Matches by instance ID so two copies of the same item keep separate fire-mode state.
            int id = gun.GetInstanceID();

            for(int i = 0; i < guns.Count; i++)
            {
                if (guns[i].instanceID == id)
                    return guns[i];
            }

            return null;
        }
    }

    // Custom gun class
    class GunInfo
    {
        public Gun gun;
        /// <summary>
        /// Read from the name of the first child of the burst marker object; stays 0 without it.
        /// </summary>
        public int burstAmount;
        public FireMode curFireMode;
        /// <summary>
        /// Time.time value before which OnUpdate holds the slide after a finished burst.
        /// </summary>
        public float timeToAllowFire;

        public int instanceID;

        /// <summary>
        /// In seconds; overridden from the timeout marker's child name, which is read as
        /// milliseconds.
        /// </summary>
        public float burstTimeout = 0.25f;

        public int timesFired = 0;
        public bool shouldFire = false;

        /// <summary>
        /// Cyclic list of modes: the front is dequeued and re-enqueued on each change.
        /// </summary>
        private Queue<FireMode> allowedFireModes = new Queue<FireMode>();

        public GunInfo(Gun gun)
        {
            this.gun = gun;
            this.instanceID = gun.GetInstanceID();

            // Get burst info
            var burstObj = gun.transform.Find(FireModesController.burstFireObjName);
            if (burstObj != null)
            {
                // Convert.ToInt32 throws if the first child's name is not an integer, which aborts
                // the constructor inside the fire hook.
                burstAmount = System.Convert.ToInt32(burstObj.GetChild(0).name);
                var burstTimeoutData = gun.transform.Find(FireModesController.burstTimeoutObjName);
                if (burstTimeoutData != null)
                    burstTimeout = System.Convert.ToInt32(burstTimeoutData.GetChild(0).name) / 1000f;
                // Burst, when present, is enqueued first, so it becomes the starting mode.
                allowedFireModes.Enqueue(FireMode.Burst);
            }

            // Get gun mode info
            var toggleObj = gun.transform.Find(FireModesController.toggleGripObjName);
            if (toggleObj != null)
            {
                GripEvents eventObj = toggleObj.GetComponent<GripEvents>();
                // Grabbing the toggle grip advances the mode; this needs a GripEvents component on
                // that object.
                eventObj.AttachedEvent.AddListener(new System.Action(OnFireModeToggleGrabbed));

                // Auto and Semi are enqueued in child order, which sets the cycle order; other
                // child names are ignored.
                for (int i = 0; i < toggleObj.childCount; i++)
                {
                    if (toggleObj.GetChild(i).name == "Auto")
                        allowedFireModes.Enqueue(FireMode.Auto);

                    if (toggleObj.GetChild(i).name == "Semi")
                        allowedFireModes.Enqueue(FireMode.Semi);
                }
            }

            // Example: with burst, Auto and Semi the queue starts as Burst, Auto, Semi; this call
            // selects Burst and leaves Auto, Semi, Burst, so each grab then moves to Auto, Semi
            // and back to Burst.
            NextFireMode();
        }

        // Called when gun grip for firemode is grabbed
        private void OnFireModeToggleGrabbed()
        {
            NextFireMode();
            // Releases the slide and clears burst progress so a half-finished burst does not
            // continue in the new mode; the dry-fire sound is the audible cue of the change.
            gun.SlideGrabbedReleased();
            if (gun.gunSFX != null)
                gun.gunSFX.DryFire();

            shouldFire = false;
            timesFired = 0;
        }

        // Go to next fire mode in queue
        private void NextFireMode()
        {
            // With no allowed modes the current mode is left as it is.
            if (allowedFireModes.Count > 0)
            {
                curFireMode = allowedFireModes.Dequeue();
                allowedFireModes.Enqueue(curFireMode);
            }
        }
    }
}
