/*
 * Passes a wheel loader's MockWheelLoaderInput values to its drive train, controller, gearbox,
 * throttle and brakes, all fetched from the same GameObject in Start. Continuous controls are
 * polled every frame, but only while externalInputsEnabled is set: ignition, throttle, steer,
 * clutch, brake, bucket, boom and parking brake. Discrete actions such as gear shifts, throttle
 * lock and kickout settings arrive as input events. Start subscribes to these events and OnDestroy
 * unsubscribes, and each handler forwards to a single gearbox, throttle or controller call.
 */
using Mock;
using UnityEngine;
using VehicleDynamics;
using VehicleDynamics.AGX;

public class WheelLoaderInputManager : MonoBehaviour
{
    MockWheelLoaderInput wheelLoaderInput;

    WheelLoaderDriveTrain wheelLoaderDriveTrain;

    WheelLoaderController wheelLoaderController;
    XEGearBox gearBox;
    XEThrottle throttle;

    XEBrakes brakes;

    private void Start()
    {
        // GetComponent returns null for a missing component, which surfaces as a
        // NullReferenceException when that component is first used, so all six components must be
        // on this GameObject.
        wheelLoaderInput = GetComponent<MockWheelLoaderInput>();
        wheelLoaderDriveTrain = GetComponent<WheelLoaderDriveTrain>();
        wheelLoaderController = GetComponent<WheelLoaderController>();
        gearBox = GetComponent<XEGearBox>();
        throttle = GetComponent<XEThrottle>();
        brakes = GetComponent<XEBrakes>();

        // Each subscription needs a matching removal in OnDestroy. The bottom-mode events use the
        // top-mode delegate types, so their handlers must keep that signature.
        wheelLoaderInput.EventGearUp += new MockWheelLoaderInput.GearUp(GearUp);
        wheelLoaderInput.EventGearDown += new MockWheelLoaderInput.GearDown(GearDown);
        wheelLoaderInput.EventLeverGearShift += new MockWheelLoaderInput.LeverGearShift(LeverGearShift);
        wheelLoaderInput.EventProgressiveGearUp += new MockWheelLoaderInput.ProgressiveGearUp(ProgressiveGearUp);
        wheelLoaderInput.EventProgressiveGearDown += new MockWheelLoaderInput.ProgressiveGearDown(ProgressiveGearDown);
        wheelLoaderInput.EventToogleThrottleLocked += new MockWheelLoaderInput.ThrottleLocked(ToogleThrottleLocked);
        wheelLoaderInput.EventFloatingModeEnableToogle += new MockWheelLoaderInput.FloatingModeToogle(ToogleFloatingMode);
        wheelLoaderInput.EventKickoutBoomButtonToogle += new MockWheelLoaderInput.KickoutBoomButtonToogle(KickoutBoomButtonToogle);
        wheelLoaderInput.EventKickoutBoomSavePos += new MockWheelLoaderInput.KickoutBoomSavePos(KickoutBoomSavePos);
        wheelLoaderInput.EventKickoutBoomTopModeActive += new MockWheelLoaderInput.KickoutBoomTopModeActive(KickoutBoomTopModeActive);
        wheelLoaderInput.EventKickoutBoomBottomModeActive += new MockWheelLoaderInput.KickoutBoomTopModeActive(KickoutBoomBottomModeActive);
        wheelLoaderInput.EventKickoutBucketButtonToogle += new MockWheelLoaderInput.KickoutBucketButtonToogle(KickoutBucketButtonToogle);
        wheelLoaderInput.EventKickoutBucketSavePos += new MockWheelLoaderInput.KickoutBucketSavePos(KickoutBucketSavePos);
        wheelLoaderInput.EventKickoutBucketTopModeActive += new MockWheelLoaderInput.KickoutBucketTopModeActive(KickoutBucketTopModeActive);
        wheelLoaderInput.EventKickoutBucketBottomModeActive += new MockWheelLoaderInput.KickoutBucketTopModeActive(KickoutBucketBottomModeActive);

    }

    private void Update()
    {
        // With external inputs off, none of the polled values reach the vehicle, but event-driven
        // actions still do because they bypass this check.
        if(wheelLoaderInput.externalInputsEnabled)
        {
            UpdateIgnition();
            UpdateThrottle();
            UpdateSteer();
            UpdateClutch();
            UpdateBrakes();
            UpdateBucket();
            UpdateBoom();
            UpdateParking();
        }        
    }

    private void UpdateIgnition()
    {
        // This only starts the engine; a false Ignition never stops it here.
        if (wheelLoaderInput.Ignition && !wheelLoaderDriveTrain.IsEngineStarted())
            wheelLoaderDriveTrain.StartEngine(true);
    }

    private void UpdateThrottle()
    {
        throttle.NormalizedThrottle = wheelLoaderInput.Throttle;
    }

    private void UpdateBrakes()
    {
        // Only the front brake input feeds the normalized brake.
        brakes.NormalizedBrake = wheelLoaderInput.FrontBrake;
    }

    private void UpdateSteer()
    {
        wheelLoaderController.SetSteer(wheelLoaderInput.Steer);
    }

    private void UpdateClutch()
    {
        wheelLoaderDriveTrain.SetClutch(wheelLoaderInput.Clutch);
    }

    private void UpdateBucket()
    {
        wheelLoaderController.SetBucket(wheelLoaderInput.Bucket);
    }

    private void UpdateBoom()
    {
        wheelLoaderController.SetBoom(wheelLoaderInput.Boom);
    }

    private void UpdateParking()
    {
        // The parking brake is set from the input every frame, so while external inputs are on,
        // any value set elsewhere is overwritten.
        brakes.ParkingBrake = wheelLoaderInput.Parking;
    }

    public void GearUp()
    {
        gearBox.GearUp();
    }

    public void GearDown()
    {
        gearBox.GearDown();
    }

    private void ProgressiveGearDown()
    {
        gearBox.ProgressiveGearDown();
    }

    private void ProgressiveGearUp()
    {
        gearBox.ProgressiveGearUp();
    }

    private void LeverGearShift(XEGearBox.LeverGears gear)
    {
        // Lever positions other than N, R and F are ignored.
        switch (gear)
        {
            case XEGearBox.LeverGears.N:
                gearBox.SetNMode();
                break;
            case XEGearBox.LeverGears.R:
                gearBox.SetRMode();
                break;
            case XEGearBox.LeverGears.F:
                gearBox.SetFMode();
                break;
        }
    }

    private void ToogleThrottleLocked()
    {
        // Flips the lock based on its current state, so each event toggles it once.
        if(throttle.IsThrottleLocked)
            throttle.UnlockThrottle();
        else
            throttle.LockThrottle();
    }

    private void ToogleFloatingMode()
    {
        // Reads the current state and requests the opposite; the kickout button toggles below work
        // the same way.
        wheelLoaderController.FloatingModeEnabled(!wheelLoaderController.IsFloatingModeEnabled());
    }

    private void KickoutBoomButtonToogle()
    {
        wheelLoaderController.SetKickoutBoomButtonActive(!wheelLoaderController.KickoutBoomButtonActive);
    }

    private void KickoutBoomTopModeActive()
    {
        wheelLoaderController.ActivateKickoutBoomTopOrFloatingMode();
    }

    private void KickoutBoomBottomModeActive()
    {
        wheelLoaderController.ActivateKickoutBoomBottomMode();
    }

    private void KickoutBoomSavePos()
    {
        wheelLoaderController.SaveKickoutBoomPos();
    }
    
    private void KickoutBucketButtonToogle()
    {
        wheelLoaderController.SetKickoutBucketButtonActive(!wheelLoaderController.KickoutBucketButtonActive);
    }

    private void KickoutBucketTopModeActive()
    {
        wheelLoaderController.ActivateKickoutBucketTopOrFloatingMode();
    }

    private void KickoutBucketBottomModeActive()
    {
        wheelLoaderController.ActivateKickoutBucketBottomMode();
    }

    private void KickoutBucketSavePos()
    {
        wheelLoaderController.SaveKickoutBucketPos();
    }
    
    private void OnDestroy()
    {
        // Removing a new delegate instance works because delegates compare equal when their target
        // and method match. If wheelLoaderInput is null because Start never ran or the component
        // was missing, the first removal throws; the exception is printed instead of propagating,
        // and the remaining removals are skipped.
        try
        {
            wheelLoaderInput.EventGearUp -= new MockWheelLoaderInput.GearUp(GearUp);
            wheelLoaderInput.EventGearDown -= new MockWheelLoaderInput.GearDown(GearDown);
            wheelLoaderInput.EventLeverGearShift -= new MockWheelLoaderInput.LeverGearShift(LeverGearShift);
            wheelLoaderInput.EventProgressiveGearUp -= new MockWheelLoaderInput.ProgressiveGearUp(ProgressiveGearUp);
            wheelLoaderInput.EventProgressiveGearDown -= new MockWheelLoaderInput.ProgressiveGearDown(ProgressiveGearDown);
            wheelLoaderInput.EventToogleThrottleLocked -= new MockWheelLoaderInput.ThrottleLocked(ToogleThrottleLocked);
            wheelLoaderInput.EventFloatingModeEnableToogle -= new MockWheelLoaderInput.FloatingModeToogle(ToogleFloatingMode);
            wheelLoaderInput.EventKickoutBoomButtonToogle -= new MockWheelLoaderInput.KickoutBoomButtonToogle(KickoutBoomButtonToogle);
            wheelLoaderInput.EventKickoutBoomSavePos -= new MockWheelLoaderInput.KickoutBoomSavePos(KickoutBoomSavePos);
            wheelLoaderInput.EventKickoutBoomTopModeActive -= new MockWheelLoaderInput.KickoutBoomTopModeActive(KickoutBoomTopModeActive);
            wheelLoaderInput.EventKickoutBoomBottomModeActive -= new MockWheelLoaderInput.KickoutBoomTopModeActive(KickoutBoomBottomModeActive);
            wheelLoaderInput.EventKickoutBucketButtonToogle -= new MockWheelLoaderInput.KickoutBucketButtonToogle(KickoutBucketButtonToogle);
            wheelLoaderInput.EventKickoutBucketSavePos -= new MockWheelLoaderInput.KickoutBucketSavePos(KickoutBucketSavePos);
            wheelLoaderInput.EventKickoutBucketTopModeActive -= new MockWheelLoaderInput.KickoutBucketTopModeActive(KickoutBucketTopModeActive);
            wheelLoaderInput.EventKickoutBucketBottomModeActive -= new MockWheelLoaderInput.KickoutBucketTopModeActive(KickoutBucketBottomModeActive);
        }
        catch(System.Exception e)
        {
            print("WheelLoaderInputManager destroyed " + e.ToString());
        }
    }
}
