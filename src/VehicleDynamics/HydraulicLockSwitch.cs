using UnityEngine;
using VehicleDynamics.ComponentBasedModel;

namespace VehicleDynamics
{
    /// <summary>The cab's hydraulic lock switch, toggled by L.</summary>
    public class HydraulicLockSwitch : MonoBehaviour, IHydraulicLock
    {
        public bool IsLocked { get; private set; }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.L))
                IsLocked = !IsLocked;
        }
    }
}
