/*
 * Marker interface with no members; implementing it requires nothing.
 */
namespace VehicleDynamics.AGX
{
    public interface IWheelLoaderAGX
    {
    }
}
