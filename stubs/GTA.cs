// Stand-in for the game's script host (Host) and its API: only what src/Main.cs calls, on a plain world.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GTA.Math;
using static System.Math;

namespace GTA.Math
{
    public struct Vector3
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static Vector3 operator *(Vector3 v, float f) => new(v.X * f, v.Y * f, v.Z * f);
        public override string ToString() => $"({X}, {Y}, {Z})";
    }
}

namespace GTA.Native
{
    public enum Hash : ulong { CLONE_PED, GET_HASH_KEY, REQUEST_ANIM_DICT, HAS_ANIM_DICT_LOADED, TASK_PLAY_ANIM, IS_ENTITY_PLAYING_ANIM }

    public static class Function
    {
        public static void Call(Hash hash, params object[] args) => Run(hash, args);
        public static T Call<T>(Hash hash, params object[] args) => (T)Run(hash, args);

        static object Run(Hash hash, object[] args) => hash switch
        {
            Hash.CLONE_PED when args[0] is Ped ped => new Ped(ped.Model) { Position = ped.Position, Heading = ped.Heading },
            Hash.GET_HASH_KEY => HashKey(((string)args[0]).ToLowerInvariant()),
            Hash.REQUEST_ANIM_DICT => World.Requested.Add((string)args[0]),
            Hash.HAS_ANIM_DICT_LOADED => World.Loaded.Contains((string)args[0]),
            Hash.TASK_PLAY_ANIM => ((Ped)args[0]).Animation = $"{args[1]}/{args[2]}",
            Hash.IS_ENTITY_PLAYING_ANIM => ((Ped)args[0]).Animation == $"{args[1]}/{args[2]}",
            _ => null
        };

        // The game's one-at-a-time hash.
        static int HashKey(string text)
        {
            uint h = 0;
            foreach (char c in text) { h += c; h += h << 10; h ^= h >> 6; }
            h += h << 3; h ^= h >> 11; h += h << 15;
            return (int)h;
        }
    }
}

namespace GTA
{
    public enum Control { VehicleExit, Jump, Sprint }
    public enum WeaponHash { Unarmed, Bat }
    public enum VehicleHash { Bmx }
    public enum VehicleSeat { Driver }

    public class Entity
    {
        public readonly string Model;
        public Vector3 Position, Velocity;
        public float Heading;
        public bool IsVisible = true, IsInvincible, HasCollision = true, CanBeVisiblyDamaged = true;
        public int Alpha = 255;
        public Entity AttachedTo;

        public Entity(string model) { Model = model; World.All.Add(this); }
        public Vector3 ForwardVector => new(-(float)Sin(Heading * PI / 180), (float)Cos(Heading * PI / 180), 0);
        public bool IsInAir => World.Held.Contains("air");
        /// <summary>
        /// This stub only records the parent entity and ignores the bone, position and rotation.
        /// The game places the attached entity at the given offset from that bone.
        /// </summary>
        public void AttachTo(Entity entity, int bone, Vector3 position, Vector3 rotation) => AttachedTo = entity;
        public void ApplyForce(Vector3 force) => Velocity = new(Velocity.X + force.X, Velocity.Y + force.Y, Velocity.Z + force.Z);

        public void Delete()
        {
            World.All.Remove(this);
            foreach (var ped in World.All.OfType<Ped>().Where(p => p.Vehicle == this)) ped.Vehicle = null;
        }

        public override string ToString() => $"{Model} visible={IsVisible} alpha={Alpha} attached={AttachedTo?.Model}" + (this is Vehicle ? $" velocity={Velocity}" : "");
    }

    public class Prop : Entity { public Prop(string model) : base(model) { } }

    public class Vehicle : Entity { public Vehicle(string model) : base(model) { } }

    public class Ped : Entity
    {
        public readonly WeaponCollection Weapons = new();
        public Vehicle Vehicle;
        public string Animation;
        public bool CanSwitchWeapons = true, BlockPermanentEvents;

        public Ped(string model) : base(model) { }
        public bool IsRagdoll => this == Game.Player.Character && World.Held.Contains("ragdoll");
        public bool IsInVehicle(Vehicle vehicle) => Vehicle == vehicle;
        public void SetIntoVehicle(Vehicle vehicle, VehicleSeat seat) => Vehicle = vehicle;
        public override string ToString() => base.ToString() + $" weapon={Weapons.Current} vehicle={Vehicle?.Model} animation={Animation}";
    }

    public class WeaponCollection
    {
        public WeaponHash Current;
        public Prop CurrentWeaponObject;

        /// <summary>
        /// This stub always makes the weapon current and ignores the ammo and equipNow arguments.
        /// In the library, a weapon given with equipNow false is not equipped.
        /// </summary>
        public void Give(WeaponHash weapon, int ammo, bool equipNow, bool isAmmoLoaded)
        {
            Current = weapon;
            CurrentWeaponObject?.Delete();
            CurrentWeaponObject = weapon == WeaponHash.Unarmed ? null : new Prop(weapon.ToString());
        }
    }

    public class Player { public Ped Character = new("player"); }

    public static class Game
    {
        public static Player Player => World.Player;
        public static bool IsControlPressed(int index, Control control) => World.Held.Contains(control.ToString());
        public static bool IsControlJustPressed(int index, Control control) => IsControlPressed(index, control) && !WasPressed(control);
        public static bool IsControlJustReleased(int index, Control control) => !IsControlPressed(index, control) && WasPressed(control);
        static bool WasPressed(Control control) => World.Last.Contains(control.ToString());
        public static void DisableControlThisFrame(int index, Control control) => World.Disabled.Add(control.ToString());
    }

    public static class World
    {
        public static List<Entity> All;
        // Controls, "ragdoll" and "air" held this frame and the last.
        public static HashSet<string> Held, Last, Disabled, Requested, Loaded;
        public static Player Player;

        public static void Reset()
        {
            All = new();
            Held = new(); Last = new(); Disabled = new(); Requested = new(); Loaded = new();
            Player = new();
        }

        /// <summary>
        /// This stub ignores the position and both flags, so every prop stays at the origin. The
        /// library creates the prop at the given position.
        /// </summary>
        public static Prop CreateProp(string model, Vector3 position, bool dynamic, bool placeOnGround) => new(model);
        public static Vehicle CreateVehicle(VehicleHash model, Vector3 position, float heading) => new(model.ToString()) { Position = position, Heading = heading };
    }

    // Runs on its own thread, resumed once a frame; Wait and Yield hand the frame back.
    public abstract class Script
    {
        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;
        internal readonly Queue<Keys> Pending = new();
        readonly SemaphoreSlim go = new(0), done = new(0);
        [ThreadStatic] static Script current;
        DateTime? wake;

        protected Script()
        {
            new Thread(() =>
            {
                current = this;
                for (;;)
                {
                    go.Wait();
                    foreach (var key in Pending) KeyDown?.Invoke(this, new KeyEventArgs(key));
                    Pending.Clear();
                    Tick?.Invoke(this, EventArgs.Empty);
                    done.Release();
                }
            }) { IsBackground = true }.Start();
        }

        internal bool Yielding => wake <= DateTime.Now;

        public static void Wait(int ms)
        {
            var script = current;
            script.wake = DateTime.Now.AddMilliseconds(ms);
            script.done.Release();
            script.go.Wait();
            script.wake = null;
        }

        public static void Yield() => Wait(0);

        internal void Step()
        {
            if (wake > DateTime.Now) return;
            go.Release();
            done.Wait();
        }
    }

    public class ScriptSettings
    {
        string[] lines;

        public static ScriptSettings Load(string path) => new() { lines = File.Exists(path = path.Replace('\\', '/')) ? File.ReadAllLines(path) : new string[0] };

        /// <summary>
        /// This stub only parses enum names, so any other type, or a name that is missing, gives
        /// defaultValue. The library also converts numbers, strings and other types.
        /// </summary>
        public T GetValue<T>(string section, string name, T defaultValue)
        {
            var value = lines.SkipWhile(l => l.Trim() != $"[{section}]").Skip(1).TakeWhile(l => !l.StartsWith("["))
                .Select(l => l.Split('=')).FirstOrDefault(pair => pair[0].Trim() == name)?[1];
            try { return (T)Enum.Parse(typeof(T), value, true); }
            catch { return defaultValue; }
        }
    }

    public class Host
    {
        public readonly List<Script> Scripts = new();

        public Host(params Assembly[] assemblies)
        {
            World.Reset();
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(Script))))
                Scripts.Add((Script)Activator.CreateInstance(type));
        }

        // A key name sends KeyDown; +name and -name hold and let go of a Control, "ragdoll" or "air".
        public bool Input(string line)
        {
            var name = line.TrimStart('+', '-');
            if (Enum.TryParse(line, true, out Keys key)) Scripts.ForEach(s => s.Pending.Enqueue(key));
            else if (name == line || !Enum.IsDefined(typeof(Control), name) && name != "ragdoll" && name != "air") return line == "";
            else if (line[0] == '+') World.Held.Add(name);
            else World.Held.Remove(name);
            return true;
        }

        // After the scripts, an exit control they did not disable takes the player out of the vehicle.
        public void Frame()
        {
            World.Loaded.UnionWith(World.Requested);
            Scripts.ForEach(s => s.Step());
            if (World.Held.Contains("VehicleExit") && !World.Disabled.Contains("VehicleExit")) Game.Player.Character.Vehicle = null;
            World.Last = new(World.Held);
            World.Disabled.Clear();
        }

        // One frame, and more while a script yields.
        public void Run(string line)
        {
            if (!Input(line)) Console.WriteLine("unknown input: " + line);
            do Frame(); while (Scripts.Any(s => s.Yielding));
        }

        static void Main()
        {
            var host = new Host(Directory.GetFiles("scripts", "*.dll").Select(Assembly.LoadFrom).ToArray());
            Console.WriteLine("scripts: " + string.Join(", ", host.Scripts.Select(s => s.GetType().Name)) +
                "\na line runs a frame: a key (J, K...), +/- Jump, Sprint, VehicleExit, ragdoll or air");
            for (string line; (line = Console.ReadLine()) != null;)
            {
                host.Run(line.Trim());
                Console.WriteLine(string.Join("\n", World.All) + "\n");
            }
        }
    }
}
