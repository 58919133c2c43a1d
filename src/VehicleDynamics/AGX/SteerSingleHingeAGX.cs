using AGXUnity;
using UnityEngine;

namespace VehicleDynamics.AGX
{
    /// <summary>
    /// Steers the machine through one hinge.
    /// </summary>
    public class SteerSingleHingeAGX : MonoBehaviour
    {
        [SerializeField] private Constraint steerHinge;
        [SerializeField] private float maxSteerSpeed = 0.5f;

        /// <summary>From -1 to 1: the hinge turns at that part of its maximum speed.</summary>
        public float NormalizedSteer
        {
            set => steerHinge.GetController<TargetSpeedController>().Speed = value * maxSteerSpeed;
        }

        /// <summary>Where the hinge's angle stands in its range: 0 at the minimum, 1 at the maximum.</summary>
        public float GetNormalizedCurrentSteer()
        {
            var range = steerHinge.GetController<RangeController>().Range;
            return (steerHinge.GetCurrentAngle() - range.Min) / (range.Max - range.Min);
        }
    }
}
