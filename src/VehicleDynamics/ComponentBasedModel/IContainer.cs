namespace VehicleDynamics.ComponentBasedModel
{
    /// <summary>How a machine's parts reach each other.</summary>
    public interface IContainer
    {
        T Get<T>();
    }
}
