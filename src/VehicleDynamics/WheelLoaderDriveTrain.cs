using UnityEngine;

namespace VehicleDynamics
{
    /// <summary>The state the operator sets on the drive train; the physics' drive line is not here.</summary>
    public class WheelLoaderDriveTrain : MonoBehaviour
    {
        private bool _engineStarted;

        public float Clutch { get; private set; }

        public void StartEngine(bool start)
        {
            _engineStarted = start;
        }

        public bool IsEngineStarted()
        {
            return _engineStarted;
        }

        public void SetClutch(float value)
        {
            Clutch = value;
        }
    }
}
