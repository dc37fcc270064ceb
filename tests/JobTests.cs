/*
 * Drives the SkateV Main script through the stub host and checks the entities it leaves in World.
 * Each test writes or deletes scripts/SkateV.ini, builds a Host from Main's assembly (which resets
 * the static World), and feeds input lines, where each line is at least one frame. The static
 * helpers read the current World, so they only make sense after Start.
 */
using System.IO;
using System.Linq;
using System.Threading;
using GTA;
using SkateV;
using Xunit;

public class JobTests
{
    const string Idle = "move_strafe@stealth/idle";
    Host host;
    static Ped Player => Game.Player.Character;
    /// <summary>
    /// Clone and Board depend on creation order: Clone is the newest ped other than the player, and
    /// Board is the newest entity of any kind.
    /// </summary>
    static Ped Clone => World.All.OfType<Ped>().LastOrDefault(p => p != Player);
    static Vehicle Bike => World.All.OfType<Vehicle>().SingleOrDefault();
    static Entity Board => World.All.Last();

    // Starts the host, with scripts/SkateV.ini only when given.
    void Start(string ini, params string[] lines)
    {
        Directory.CreateDirectory("scripts");
        File.Delete("scripts/SkateV.ini");
        if (ini != null) File.WriteAllText("scripts/SkateV.ini", ini);
        host = new Host(typeof(Main).Assembly);
        Run(lines);
    }

    void Run(params string[] lines) { foreach (var line in lines) host.Run(line); }

    [Fact]
    public void Settings_IniKeyIsUsed_MissingNameGivesDefault()
    {
        // The ini sets skateKey to L, so K does nothing. Its missing equip key name falls back to
        // J, which still equips the board.
        Start("[Keys]\nskateKey=L", "J", "K");
        Assert.Null(Bike);
        Run("L");
        Assert.Equal(Bike, Player.Vehicle);
    }

    [Fact]
    public void EquipKey_GivesHiddenBatWithBoard_ThenPutsItAway()
    {
        Start(null, "J");
        var bat = Player.Weapons.CurrentWeaponObject;
        Assert.True(Player.Weapons.Current == WeaponHash.Bat && !bat.IsVisible && Board.AttachedTo == bat && !Player.CanSwitchWeapons);
        Run("J");
        // A count of 1 means that only the player remains, so both the bat and the board were
        // deleted.
        Assert.True(Player.Weapons.Current == WeaponHash.Unarmed && World.All.Count == 1 && Player.CanSwitchWeapons);
    }

    [Fact]
    public void SkateKey_RidesOnlyWithBoard_EquipKeyIgnored_StepsOffBackToHand()
    {
        Start(null, "K");
        Assert.Null(Bike);
        Run("J", "K");
        Assert.True(!Player.IsVisible && Player.Vehicle == Bike && Bike.Alpha == 0 && Clone.AttachedTo == Bike && Board.AttachedTo == Bike);
        Run("J", "K");
        // The three entities left are the player, the bat and the board.
        Assert.True(Player.IsVisible && Bike == null && Clone == null && World.All.Count == 3 && Board.AttachedTo == Player.Weapons.CurrentWeaponObject);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Ride_KeepsBikeUnseenAndExitBlocked_FallOrLeavingPutsBoardAway(bool fall)
    {
        Start(null, "J", "K");
        // Setting the alpha back to 255 checks that the ride hides the bike again on every frame.
        Bike.Alpha = 255;
        Run("+VehicleExit");
        Assert.True(Player.Vehicle == Bike && Bike.Alpha == 0 && !Bike.CanBeVisiblyDamaged);
        if (fall) Run("+ragdoll");
        else Player.Vehicle = null;
        Run("");
        Assert.True(Player.IsVisible && Player.Weapons.Current == WeaponHash.Unarmed && World.All.Count == 1);
    }

    [Fact]
    public void RideControls_OnlyOnTheGround_PushAfter700ms()
    {
        Start(null, "J", "K", "+air", "+Jump", "+Sprint");
        Assert.Equal(Idle, Clone.Animation);
        Run("-air");
        Assert.Equal("move_crouch_proto/idle_intro", Clone.Animation);
        Run("-Jump");
        Assert.Equal(Idle, Clone.Animation);
        Run("-Sprint", "+Sprint");
        Assert.Equal("move_strafe@stealth/run_fwd_0_loop", Clone.Animation);
        Run("");
        Assert.Equal(default(GTA.Math.Vector3), Bike.Velocity);
        // 750 ms is past the 700 ms push delay, so the next frame adds ForwardVector * 4 to the
        // bike's velocity.
        Thread.Sleep(750);
        Run("");
        Assert.Equal(Player.ForwardVector * 4, Bike.Velocity);
        Assert.Equal(Idle, Clone.Animation);
    }

    [Theory]
    [InlineData(0, Idle)]
    [InlineData(1100, null)]
    public void TaskPlayAnim_LetsFramesPassForDictionary_AtMostOneSecond(int delay, string animation)
    {
        Start(null, "J");
        // Calling Input and Frame directly avoids Run's loop over yielding scripts, so each call
        // is exactly one frame. A dictionary requested in the first frame only counts as loaded at
        // the start of the second frame.
        host.Input("K");
        host.Frame();
        Assert.Null(Clone.Animation);
        Thread.Sleep(delay);
        host.Frame();
        Assert.Equal(animation, Clone.Animation);
    }

    [Fact]
    public void GetHashKey_IsTheGamesCaseInsensitiveHash()
    {
        Assert.Equal(unchecked((int)0xB779A091), "ADDER".GetHashKey());
    }
}
