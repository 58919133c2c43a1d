/*
 * Holds a brake amount and parking flag; other components set both.
 */
using UnityEngine;

namespace VehicleDynamics
{
    public class XEBrakes : MonoBehaviour
    {
        public float NormalizedBrake { get; set; }
        public bool ParkingBrake { get; set; }
    }
}
