/*
 * Drives a wheel loader in a fresh Scene, frame by frame, with keys or remote commands. It checks
 * the boom and bucket joints, steering, engine, gearbox, throttle and unloading flags. Each test
 * steps a first frame so that Start has run. Joint readings follow from Engine.Step running
 * physics before Update: a command set in one frame's Update moves the joint from the next frame
 * on, by 0.8 × 0.02 = 0.016 a frame at full command.
 */
using AGXUnity;
using MineSim;
using UnityEngine;
using VehicleDynamics;
using VehicleDynamics.AGX;
using Xunit;

public class WheelLoaderTests
{
    private readonly Scene scene = new Scene(SimulationMode.Simulation);

    private WheelLoaderController Loader => scene.Loader;
    private float Boom => scene.BoomPrismatic.GetCurrentAngle();
    private float Bucket => scene.BucketPrismatic.GetCurrentAngle();

    private static void Frames(int count, params KeyCode[] keys)
    {
        for (var i = 0; i < count; i++)
            Engine.Step(keys);
    }

    private static bool Locked(Constraint joint) => joint.GetController<LockController>().Enable && joint.GetController<LockController>().enabled;

    private void Remote(float boom, float bucket)
    {
        Loader.NormalizedBoomSpeedCmd = boom;
        Loader.NormalizedBucketSpeedCmd = bucket;
        scene.Remote(true);
    }

    /// <summary>The physics puts the joint at the position in the next step.</summary>
    private static void Place(Constraint joint, float position)
    {
        joint.GetController<LockController>().Position = position;
        joint.GetController<LockController>().Enable = true;
        Engine.Step();
    }

    [Fact]
    public void KeysMoveTheBoomBucketAndSteeringAndNoKeyHoldsThem()
    {
        Frames(1);
        // In these five frames the Updates set the speeds and the physics of the next frame moves
        // the joints. The five moves of 0.016 add up to 0.08 by the end of the two key-less
        // frames.
        Frames(5, KeyCode.R, KeyCode.T, KeyCode.D);
        Frames(2);
        Assert.Equal(0.08f, Boom, 4);
        Assert.Equal(0.08f, Bucket, 4);
        var steer = Loader.GetNormalizedCurrentSteer();
        Assert.True(steer < 0.5f);
        Frames(3);
        Assert.Equal(0.08f, Boom, 4);
        // With no key in the last three frames, the boom and the steering stay where they were.
        Assert.Equal(steer, Loader.GetNormalizedCurrentSteer());
    }

    [Fact]
    public void IgnitionStartsTheEngineAndReleasingItLeavesItRunning()
    {
        var driveTrain = Loader.GetComponent<WheelLoaderDriveTrain>();
        Frames(1);
        Assert.False(driveTrain.IsEngineStarted());
        Frames(1, KeyCode.I);
        // The key-less frame after the ignition key shows that releasing the key leaves the engine
        // running.
        Frames(1);
        Assert.True(driveTrain.IsEngineStarted());
    }

    [Fact]
    public void GearAndLeverKeysReachTheGearbox()
    {
        var gearBox = Loader.GetComponent<XEGearBox>();
        // Each press gets a Frames call of its own, because the input stub counts a key again on
        // every frame it is given.
        Frames(1, KeyCode.Alpha3);
        for (var i = 0; i < 5; i++)
            Frames(1, KeyCode.E);
        Assert.Equal((XEGearBox.LeverGears.F, 4), (gearBox.Lever, gearBox.Gear));
        Frames(1, KeyCode.Alpha1);
        Assert.Equal((XEGearBox.LeverGears.R, 3), (gearBox.Lever, gearBox.Gear));
        for (var i = 0; i < 4; i++)
            Frames(1, KeyCode.PageUp);
        Assert.Equal((XEGearBox.LeverGears.F, 1), (gearBox.Lever, gearBox.Gear));
        Frames(1, KeyCode.PageDown);
        Frames(1, KeyCode.Q);
        Assert.Equal(XEGearBox.LeverGears.N, gearBox.Lever);
    }

    [Fact]
    public void TheThrottleLockHoldsTheThrottleWithThePedalReleased()
    {
        var throttle = Loader.GetComponent<XEThrottle>();
        Frames(1, KeyCode.W);
        // O while W is held locks the throttle at 1, and the throttle stays there through the two
        // frames without W.
        Frames(1, KeyCode.W, KeyCode.O);
        Frames(2);
        Assert.Equal(1, throttle.NormalizedThrottle);
        // O alone releases the lock in the same frame, and with no pedal the throttle reads 0.
        Frames(1, KeyCode.O);
        Assert.Equal(0, throttle.NormalizedThrottle);
    }

    [Fact]
    public void KickoutTakesTheBoomToTheKeptPositionOnlyTowardsIt()
    {
        Frames(1, KeyCode.K);
        Frames(10, KeyCode.R);
        // J keeps this boom position as the target the later moves are measured against.
        Frames(1, KeyCode.J);
        var kept = Boom;
        Frames(10, KeyCode.R);
        Frames(1);
        var above = Boom;
        Frames(1, KeyCode.U);
        Frames(5);
        // U with the boom above the kept position leaves it still for five frames.
        Assert.Equal(above, Boom);

        Frames(1, KeyCode.N);
        Frames(30);
        // N brings the boom down to the kept position and stops at most 0.006 under it.
        Assert.InRange(Boom, kept - 0.006f, kept);
        Frames(10, KeyCode.F);
        Frames(1, KeyCode.U);
        Frames(30);
        // From below, after F lowered the boom, U brings it up to at most 0.006 over the kept
        // position.
        Assert.InRange(Boom, kept, kept + 0.006f);
    }

    [Fact]
    public void RemoteCommandsDriveTheBoomAndBucketThroughTheController()
    {
        Frames(1, KeyCode.I);
        Remote(1, -1);
        Frames(5);
        // The commands run through five Updates, but only four physics steps follow them: 4 ×
        // 0.016 = 0.064, with the bucket moving the other way.
        Assert.Equal(0.064f, Boom, 4);
        Assert.Equal(-0.064f, Bucket, 4);
    }

    [Fact]
    public void TheBoomLocksAtEitherEndAgainstACommandFurtherOut()
    {
        Frames(1, KeyCode.I);
        Remote(1, 0);
        // Sixty frames at 0.016 cover 0.96, more than the 0.6 up to the upper end and the 0.8 back
        // down to -0.2, so each move ends at a stop.
        Frames(60);
        Assert.Equal(0.6f, Boom, 4);
        Assert.True(Locked(scene.BoomPrismatic));
        Remote(-1, 0);
        Frames(60);
        Assert.Equal(-0.2f, Boom, 4);
        Assert.True(Locked(scene.BoomPrismatic));
    }

    [Fact]
    public void FloatingModeFreesTheBoomAndTurningItOffPutsItsControllersBack()
    {
        Frames(1);
        Remote(0, 0);
        Frames(1, KeyCode.U, KeyCode.Y);
        var speed = scene.BoomPrismatic.GetController<TargetSpeedController>();
        var range = scene.BoomPrismatic.GetController<RangeController>();
        Assert.True(Loader.IsFloatingModeEnabled());
        // In floating mode the boom has no speed, range or lock control at all.
        Assert.False(speed.Enable || range.Enable || Locked(scene.BoomPrismatic));
        // The bucket keeps its speed controller, so floating mode frees only the boom.
        Assert.True(scene.BucketPrismatic.GetController<TargetSpeedController>().Enable);
        Frames(1, KeyCode.V);
        Assert.True(speed.Enable && range.Enable);
        // Turning floating off gives the boom its speed and range controllers back, at speed 0.
        Assert.Equal(0, speed.Speed);
    }

    [Fact]
    public void TheBucketRangeFollowsTheCurvesAtTheBoomAngle()
    {
        Frames(1);
        Frames(30, KeyCode.R);
        var range = scene.BucketPrismatic.GetController<RangeController>().Range;
        Assert.Equal(-0.5f, range.Min);
        // The upper bound grows with the boom: at a BoomValue of 45, for example, it would be 0.5
        // + 0.4 × 0.5 = 0.7.
        Assert.Equal(0.5f + 0.4f * Loader.BoomValue / 90, range.Max, 4);
    }

    [Theory]
    [InlineData(0.5f, 0.57f, true, false)]   // boom 77.3 degrees, bucket -49
    [InlineData(0.5f, 0.6f, false, false)]   // bucket -51.6
    [InlineData(0.5f, 0.77f, false, true)]   // bucket -66.2
    [InlineData(0.47f, 0.57f, false, false)] // boom 72.7
    [InlineData(0.47f, 0.77f, false, false)]
    public void UnloadingThresholds(float boom, float bucket, bool unloadingPosition, bool unloading)
    {
        Frames(1);
        Place(scene.BoomPrismatic, boom);
        Place(scene.BucketPrismatic, bucket);
        // The cases show the flags are separate. A boom at 0.5 with the bucket at 0.57 gives the
        // position only, and at 0.77 gives unloading only. A boom at 0.47 gives neither at either
        // bucket.
        Assert.Equal((unloadingPosition, unloading), (Loader.IsUnloadingPosition, Loader.IsUnloading));
    }

    [Fact]
    public void UnderTheHydraulicLockTheSpeedsStayAsTheyWere()
    {
        Frames(1, KeyCode.I);
        Remote(1, 0);
        Frames(3);
        Frames(1, KeyCode.L);
        Remote(0, 0);
        Frames(3);
        // Under the lock the zero command leaves the 0.8 set before it, and the joint is not
        // locked.
        Assert.Equal(0.8f, scene.BoomPrismatic.GetController<TargetSpeedController>().Speed);
        Assert.False(Locked(scene.BoomPrismatic));
        Frames(1, KeyCode.L);
        // Releasing the hydraulic lock with a zero command locks the boom where it stands.
        Assert.True(Locked(scene.BoomPrismatic));
    }

    [Fact]
    public void WithTheEngineOffRemoteCommandsSetNoSpeed()
    {
        Frames(1);
        Remote(1, 1);
        Frames(5);
        // Without the ignition frame, the engine is off and the joints do not move.
        Assert.Equal(0, Boom);
        Assert.Equal(0, Bucket);
    }
}
