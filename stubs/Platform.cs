// Stand-in for the simulator platform that loads this product (SimuZen, Simuzen, MineSim, VehicleFactory):
// not the platform, only what this project names, each service implementing one interface so it can be bound.
using System;
using UnityEngine;
using Zenject;

namespace MineSim
{
    public abstract class ProductInstaller : MonoInstaller { }

    public enum SimulationMode { Simulation, Instructor, Replay }

    public static class SimulationModes
    {
        public static bool IsSimulationMode(this SimulationMode mode) => mode == SimulationMode.Simulation;
        public static bool IsInstructorMode(this SimulationMode mode) => mode == SimulationMode.Instructor;
        public static bool IsReplayMode(this SimulationMode mode) => mode == SimulationMode.Replay;
    }

    public static class JALTALORMonoInstaller
    {
        public static SimulationMode SimMode;
    }
}

namespace SimuZen.Services
{
    public interface IContextService
    {
        T GetVariableValue<T>(string name);
    }

    public class ContextService : IContextService
    {
        public System.Collections.Generic.Dictionary<string, object> Variables = new System.Collections.Generic.Dictionary<string, object>();

        public T GetVariableValue<T>(string name) => (T)Variables[name];
    }
}

namespace Simuzen.Algoryx.Databag
{
    public interface IDeformableTerrainsOperationsService { }
}

namespace SimuZen.Vehicles
{
    public interface IUserVehicle
    {
        int Id { get; }
    }

    public class AlgoryxUserVehicle : IUserVehicle
    {
        public int Id { get; set; }
    }
}

namespace VehicleFactory
{
    using SimuZen.Vehicles;

    public class AlgoryxUserVehicleFactory : IFactory<int, Action<IUserVehicle>, IUserVehicle>
    {
        public IUserVehicle Create(int id, Action<IUserVehicle> onCreated)
        {
            var vehicle = new AlgoryxUserVehicle { Id = id };
            onCreated(vehicle);
            return vehicle;
        }
    }
}

namespace SimuZen.Services.Algoryx
{
    public interface IAlgoryxCollisionsService { }
    public class AlgoryxCollisionsService : IAlgoryxCollisionsService { }
    public interface IAlgoryxNetworkPhysicsManager { }
    public class AlgoryxNetworkPhysicsManager : MonoBehaviour, IAlgoryxNetworkPhysicsManager { }
}

namespace SimuZen.Services.Algoryx.Plugins
{
    public interface ICargoCollisionPlugin { }
    public class CargoCollisionPlugin : ICargoCollisionPlugin { }
}

namespace SimuZen.Services.Orchestrator.Plugins.AlgorixPlugin
{
    public interface IAlgoryxSimulationPlugin { }
    public class AlgoryxSimulationPlugin : IAlgoryxSimulationPlugin { }
}

namespace Simuzen.DynamicObject.Services
{
    public interface ISceneObjectsService { }
    public class SceneObjectsService : ISceneObjectsService { }
    public interface IDynamicObjectsManager { }
    public class AGXDynamicObjectsManager : MonoBehaviour, IDynamicObjectsManager { }
    public interface IStaticObjectsManager { }
    public class AGXStaticObjectsManager : IStaticObjectsManager { }
    public interface ICargoIsTranslatedModule { }
    public class CargoIsTranslatedBetweenZonesModule : MonoBehaviour, ICargoIsTranslatedModule { }
    public class CargoIsTranslatedCheckingDistance : MonoBehaviour, ICargoIsTranslatedModule { }
}
