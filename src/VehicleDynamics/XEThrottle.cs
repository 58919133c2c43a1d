/*
 * Holds the throttle value, which writes cannot change while it is locked. Locking and unlocking
 * only flip the flag.
 */
using UnityEngine;

namespace VehicleDynamics
{
    /// <summary>The throttle; while locked it keeps the value it had.</summary>
    public class XEThrottle : MonoBehaviour
    {
        private float _throttle;

        public bool IsThrottleLocked { get; private set; }

        public float NormalizedThrottle
        {
            get => _throttle;
            set
            {
                // A write made while locked is dropped, not deferred, so it is not applied after
                // unlocking.
                if (!IsThrottleLocked)
                    _throttle = value;
            }
        }

        public void LockThrottle()
        {
            IsThrottleLocked = true;
        }

        public void UnlockThrottle()
        {
            IsThrottleLocked = false;
        }
    }
}
