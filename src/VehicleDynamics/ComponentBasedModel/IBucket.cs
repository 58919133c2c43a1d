/*
 * Marker interface with no members; implementing it requires nothing.
 */
namespace VehicleDynamics.ComponentBasedModel
{
    public interface IBucket
    {
    }
}
