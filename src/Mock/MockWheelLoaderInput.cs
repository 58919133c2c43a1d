/*
 * Turns the keyboard into the cab's controls. Each frame, Update rewrites the lever and pedal
 * values from the keys held, and raises an event for each switch key pressed in that frame. Other
 * parts read the properties and subscribe to the events. Nothing here checks who reads the values
 * or in what order.
 */
using UnityEngine;
using VehicleDynamics;

namespace Mock
{
    /// <summary>
    /// The cab's input read from the keyboard: held keys give the levers and pedals, a pressed key
    /// raises its event. The README lists the keys.
    /// </summary>
    public class MockWheelLoaderInput : MonoBehaviour
    {
        /// <summary>
        /// Each delegate has no arguments except the lever shift, which carries the lever position
        /// chosen.
        /// </summary>
        public delegate void GearUp();
        public delegate void GearDown();
        public delegate void LeverGearShift(XEGearBox.LeverGears gear);
        public delegate void ProgressiveGearUp();
        public delegate void ProgressiveGearDown();
        public delegate void ThrottleLocked();
        public delegate void FloatingModeToogle();
        public delegate void KickoutBoomButtonToogle();
        public delegate void KickoutBoomSavePos();
        public delegate void KickoutBoomTopModeActive();
        public delegate void KickoutBucketButtonToogle();
        public delegate void KickoutBucketSavePos();
        public delegate void KickoutBucketTopModeActive();

        public event GearUp EventGearUp;
        public event GearDown EventGearDown;
        public event LeverGearShift EventLeverGearShift;
        public event ProgressiveGearUp EventProgressiveGearUp;
        public event ProgressiveGearDown EventProgressiveGearDown;
        public event ThrottleLocked EventToogleThrottleLocked;
        public event FloatingModeToogle EventFloatingModeEnableToogle;
        public event KickoutBoomButtonToogle EventKickoutBoomButtonToogle;
        public event KickoutBoomSavePos EventKickoutBoomSavePos;
        public event KickoutBoomTopModeActive EventKickoutBoomTopModeActive;
        /// <summary>
        /// The bottom-mode events reuse the top-mode delegate types, so their handlers have the
        /// same empty signature.
        /// </summary>
        public event KickoutBoomTopModeActive EventKickoutBoomBottomModeActive;
        public event KickoutBucketButtonToogle EventKickoutBucketButtonToogle;
        public event KickoutBucketSavePos EventKickoutBucketSavePos;
        public event KickoutBucketTopModeActive EventKickoutBucketTopModeActive;
        public event KickoutBucketTopModeActive EventKickoutBucketBottomModeActive;

        /// <summary>
        /// Scene sets this from the remote state: true while the cab holds the machine, false while
        /// remote controls hold it.
        /// </summary>
        [SerializeField] public bool externalInputsEnabled;

        /// <summary>
        /// Every property is rewritten each frame from the keys, except Parking, which keeps its
        /// value until P is pressed again.
        /// </summary>
        public bool Ignition { get; private set; }
        public float Throttle { get; private set; }
        public float FrontBrake { get; private set; }
        public float Steer { get; private set; }
        public float Clutch { get; private set; }
        public float Bucket { get; private set; }
        public float Boom { get; private set; }
        public bool Parking { get; private set; }

        private void Update()
        {
            Ignition = Input.GetKey(KeyCode.I);
            Throttle = Held(KeyCode.W);
            FrontBrake = Held(KeyCode.S);
            // Opposite keys cancel each other. D alone gives 1, A alone gives -1, and both
            // together give 0, so Steer, Boom and Bucket always stay in -1..1.
            Steer = Held(KeyCode.D) - Held(KeyCode.A);
            Clutch = Held(KeyCode.C);
            Boom = Held(KeyCode.R) - Held(KeyCode.F);
            Bucket = Held(KeyCode.T) - Held(KeyCode.G);
            // GetKeyDown is true only in the frame the key goes down, so holding P flips the brake
            // once, not every frame.
            if (Input.GetKeyDown(KeyCode.P)) Parking = !Parking;

            // Holding a key raises its event once. With no subscriber, the null-conditional call
            // does nothing.
            if (Input.GetKeyDown(KeyCode.E)) EventGearUp?.Invoke();
            if (Input.GetKeyDown(KeyCode.Q)) EventGearDown?.Invoke();
            // Keys 1, 2 and 3 pick the lever position R, N and F.
            if (Input.GetKeyDown(KeyCode.Alpha1)) EventLeverGearShift?.Invoke(XEGearBox.LeverGears.R);
            if (Input.GetKeyDown(KeyCode.Alpha2)) EventLeverGearShift?.Invoke(XEGearBox.LeverGears.N);
            if (Input.GetKeyDown(KeyCode.Alpha3)) EventLeverGearShift?.Invoke(XEGearBox.LeverGears.F);
            if (Input.GetKeyDown(KeyCode.PageUp)) EventProgressiveGearUp?.Invoke();
            if (Input.GetKeyDown(KeyCode.PageDown)) EventProgressiveGearDown?.Invoke();
            if (Input.GetKeyDown(KeyCode.O)) EventToogleThrottleLocked?.Invoke();
            if (Input.GetKeyDown(KeyCode.V)) EventFloatingModeEnableToogle?.Invoke();
            if (Input.GetKeyDown(KeyCode.K)) EventKickoutBoomButtonToogle?.Invoke();
            if (Input.GetKeyDown(KeyCode.J)) EventKickoutBoomSavePos?.Invoke();
            if (Input.GetKeyDown(KeyCode.U)) EventKickoutBoomTopModeActive?.Invoke();
            if (Input.GetKeyDown(KeyCode.N)) EventKickoutBoomBottomModeActive?.Invoke();
            if (Input.GetKeyDown(KeyCode.Z)) EventKickoutBucketButtonToogle?.Invoke();
            if (Input.GetKeyDown(KeyCode.X)) EventKickoutBucketSavePos?.Invoke();
            if (Input.GetKeyDown(KeyCode.Y)) EventKickoutBucketTopModeActive?.Invoke();
            if (Input.GetKeyDown(KeyCode.H)) EventKickoutBucketBottomModeActive?.Invoke();
        }

        /// <summary>
        /// Maps a key to 1 while it is held and to 0 otherwise.
        /// </summary>
        private static float Held(KeyCode key)
        {
            return Input.GetKey(key) ? 1 : 0;
        }
    }
}
