/*
 * Lets the player carry a board as a melee weapon and then ride it. Riding spawns an invisible,
 * invincible bike that the player drives, a clone of the player attached on top to play
 * animations, and a board prop attached below. OnTick keeps the bike hidden and ends the ride when
 * the player ragdolls or leaves the bike. It also turns Jump and Sprint into crouch and push
 * animations with a forward impulse. OnKeyDown reacts to keys that Settings reads from an ini
 * file, and the two flags decide which transitions are allowed: equipping only while not skating,
 * and starting or stopping only while equipped.
 */
using System;
using System.Windows.Forms;

using GTA;
using GTA.Math;
using GTA.Native;

using static SkateV.Utilities;

namespace SkateV
{
    public class Main : Script
    {
        /// <summary>
        /// True from StartSkating until StopSkating; while it is set, fakeSkater, fakeSkateboard
        /// and skateBoard hold live entities.
        /// </summary>
        private bool isSkating;
        /// <summary>
        /// True while skateboardMelee exists and weapon switching is locked.
        /// </summary>
        private bool isSkateboardEquipped;
        private Prop skateBoard;
        private Ped fakeSkater;
        private Prop skateboardMelee;
        private Vehicle fakeSkateboard;
        private System.Media.SoundPlayer skateRollingSound;
        private System.Media.SoundPlayer skateJumpSound;

        public Main()
        {
            // Tick fires once per game frame.
            Tick += OnTick;
            KeyDown += OnKeyDown;
        }

        private void OnTick(object sender, EventArgs e)
        {
            if (isSkating)
            {
                // Alpha is reset every frame rather than only at creation, so the bike stays
                // invisible.
                fakeSkateboard.Alpha = 0;
                fakeSkateboard.CanBeVisiblyDamaged = false;
                Game.DisableControlThisFrame(0, GTA.Control.VehicleExit);

                // A ragdoll or leaving the bike ends the ride and also drops the carried board, so
                // the player ends up unarmed.
                if (Game.Player.Character.IsRagdoll || !Game.Player.Character.IsInVehicle(fakeSkateboard))
                {
                    UnequipSkateboard();
                    StopSkating();
                }
                else if (!fakeSkateboard.IsInAir)
                {
                    // The crouch intro starts only when it is not already playing, so holding Jump
                    // does not restart it every frame.
                    if (Game.IsControlPressed(0, GTA.Control.Jump) && !Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, fakeSkater, "move_crouch_proto", "idle_intro", 3))
                    {
                        fakeSkater.TaskPlayAnim("move_crouch_proto", "idle_intro", 9, -1);
                    }
                    else if (Game.IsControlJustReleased(0, GTA.Control.Jump))
                    {
                        fakeSkater.TaskPlayAnim("move_strafe@stealth", "idle", 9, -1);
                    }

                    if (Game.IsControlJustPressed(0, GTA.Control.Sprint))
                    {
                        fakeSkater.TaskPlayAnim("move_strafe@stealth", "run_fwd_0_loop", 9, 700); // Open for tweaks
                        // Wait pauses this script for the 700 ms push animation, so OnTick skips
                        // those frames; afterwards a force of 4 is applied along the player's
                        // facing.
                        Wait(700);
                        fakeSkateboard.ApplyForce(Game.Player.Character.ForwardVector * 4f); // Open for tweaks
                        fakeSkater.TaskPlayAnim("move_strafe@stealth", "idle", 9, -1);
                    }
                }
            }
        }

        private void EquipSkateboard()
        {
            // The bat is given with 0 ammo and equipped, then its model is hidden so the attached
            // board prop stands in for it during melee.
            Game.Player.Character.Weapons.Give(WeaponHash.Bat, 0, true, true);
            Game.Player.Character.Weapons.CurrentWeaponObject.IsVisible = false;
            skateboardMelee = World.CreateProp("p_defilied_ragdoll_01_s", Game.Player.Character.Position, false, false);
            skateboardMelee.AttachTo(Game.Player.Character.Weapons.CurrentWeaponObject, 0, new Vector3(-0.05f, 0f, 0.3f), new Vector3(180f, 90f, 0f)); // Open for tweaks
            // Switching is locked so the hidden bat stays in hand.
            Game.Player.Character.CanSwitchWeapons = false;
            isSkateboardEquipped = true;
        }

        private void UnequipSkateboard()
        {
            Game.Player.Character.Weapons.Give(WeaponHash.Unarmed, 0, true, true);
            skateboardMelee.Delete();
            Game.Player.Character.CanSwitchWeapons = true;
            isSkateboardEquipped = false;
        }

        private void StartSkating()
        {
            Game.Player.Character.IsVisible = false;
            // The bike is placed at the player's position and heading; the player is seated last,
            // after the clone and board are attached.
            fakeSkateboard = World.CreateVehicle(VehicleHash.Bmx, Game.Player.Character.Position, Game.Player.Character.Heading);
            fakeSkateboard.IsInvincible = true;
            fakeSkateboard.Alpha = 0;
            // The clone copies the player's look while the real player is hidden; without
            // collision it does not disturb the bike's physics.
            fakeSkater = Function.Call<Ped>(Hash.CLONE_PED, Game.Player.Character, Game.Player.Character.Heading, false, true);
            fakeSkater.TaskPlayAnim("move_strafe@stealth", "idle", 9, -1);
            fakeSkater.AttachTo(fakeSkateboard, 0, new Vector3(0f, 0f, 0.75f), default); // Open for tweaks
            fakeSkater.HasCollision = false;
            fakeSkater.BlockPermanentEvents = true;
            fakeSkater.IsInvincible = true;
            Function.Call((Hash)0x9D64D7405520E3D3, fakeSkater, true);
            skateBoard = World.CreateProp("p_defilied_ragdoll_01_s", Game.Player.Character.Position, false, false);
            skateBoard.AttachTo(fakeSkateboard, 0, new Vector3(0f, 0f, -0.4f), new Vector3(0f, 0f, 90f)); // Open for tweaks
            Game.Player.Character.SetIntoVehicle(fakeSkateboard, VehicleSeat.Driver);
            isSkating = true;
        }

        private void StopSkating()
        {
            // Only the riding entities are removed; skateboardMelee and isSkateboardEquipped are
            // left unchanged.
            Game.Player.Character.IsVisible = true;
            fakeSkater.Delete();
            fakeSkateboard.Delete();
            skateBoard.Delete();
            isSkating = false;
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // The equip toggle is ignored while skating.
            if (e.KeyCode == Settings.equipSkateboard)
            {
                if (!isSkating)
                {
                    if (!isSkateboardEquipped)
                    {
                        EquipSkateboard();
                    }
                    else
                    {
                        UnequipSkateboard();
                    }
                }
            }
            if (e.KeyCode == Settings.skateKey)
            {
                if (isSkateboardEquipped)
                {
                    if (!isSkating)
                    {
                        StartSkating();
                    }
                    else
                    {
                        StopSkating();
                        // The old melee prop is deleted before EquipSkateboard creates a fresh one
                        // and hands the bat back, so the player leaves the ride carrying the
                        // board.
                        skateboardMelee.Delete();
                        EquipSkateboard();
                    }
                }
            }
        }
    }

    public class Settings : Script
    {
        private ScriptSettings iniFile;

        public static Keys equipSkateboard;
        public static Keys skateKey;

        public Settings()
        {
            // J and K are the defaults when the ini file lacks these entries; the static fields
            // are read by Main.
            iniFile = ScriptSettings.Load(@"scripts\SkateV.ini");
            equipSkateboard = iniFile.GetValue("Keys", "equipSkateboard", Keys.J);
            skateKey = iniFile.GetValue("Keys", "skateKey", Keys.K);
        }
    }

    public static class Utilities
    {
        public static int GetHashKey(this string text)
        {
            return Function.Call<int>(Hash.GET_HASH_KEY, text);
        }

        public static void TaskPlayAnim(this Ped ped, string animDict, string animName, int animFlag, int duration)
        {
            Function.Call(Hash.REQUEST_ANIM_DICT, animDict);
            // If the dictionary has not loaded within 1000 ms, the method returns without playing
            // anything.
            DateTime tOut = DateTime.Now + TimeSpan.FromMilliseconds(1000);
            while (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, animDict))
            {
                // Yield lets the game advance a frame so the load can progress; when called from
                // OnTick it pauses that tick.
                Script.Yield();
                if (DateTime.Now >= tOut)
                {
                    return;
                }
            }
            // Blend-in is 8 and blend-out is -4; a duration of -1 plays until another animation
            // replaces it.
            Function.Call(Hash.TASK_PLAY_ANIM, ped, animDict, animName, 8.0f, -4.0f, duration, animFlag, 0.0f, false, false, false);
        }
    }
}
