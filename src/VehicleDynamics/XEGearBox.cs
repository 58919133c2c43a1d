using UnityEngine;

namespace VehicleDynamics
{
    /// <summary>
    /// The gear and the direction lever. The progressive shifts walk the whole row R3 R2 R1 N F1 .. F4,
    /// changing direction on the way.
    /// </summary>
    public class XEGearBox : MonoBehaviour
    {
        public enum LeverGears { N, R, F }

        [SerializeField] private int forwardGears = 4;
        [SerializeField] private int reverseGears = 3;

        public LeverGears Lever { get; private set; } = LeverGears.N;
        public int Gear { get; private set; } = 1;

        private int GearCount => Lever == LeverGears.R ? reverseGears : forwardGears;

        // Place in the row: forward gears above 0, reverse gears below it, neutral at 0.
        private int RowPosition => Lever == LeverGears.F ? Gear : Lever == LeverGears.R ? -Gear : 0;

        public void GearUp()
        {
            Gear = Mathf.Min(Gear + 1, GearCount);
        }

        public void GearDown()
        {
            Gear = Mathf.Max(Gear - 1, 1);
        }

        public void ProgressiveGearUp()
        {
            SetRowPosition(RowPosition + 1);
        }

        public void ProgressiveGearDown()
        {
            SetRowPosition(RowPosition - 1);
        }

        public void SetNMode()
        {
            Lever = LeverGears.N;
        }

        public void SetRMode()
        {
            SetRowPosition(-Gear);
        }

        public void SetFMode()
        {
            SetRowPosition(Gear);
        }

        private void SetRowPosition(int position)
        {
            position = Mathf.Clamp(position, -reverseGears, forwardGears);
            Lever = position > 0 ? LeverGears.F : position < 0 ? LeverGears.R : LeverGears.N;
            if (position != 0)
                Gear = Mathf.Abs(position);
        }
    }
}
