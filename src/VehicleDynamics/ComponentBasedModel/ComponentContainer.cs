using UnityEngine;

namespace VehicleDynamics.ComponentBasedModel
{
    /// <summary>Gives the parts of the machine on this GameObject.</summary>
    public class ComponentContainer : MonoBehaviour, IContainer
    {
        public T Get<T>()
        {
            return GetComponent<T>();
        }
    }
}
