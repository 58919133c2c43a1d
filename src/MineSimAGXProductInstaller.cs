/*
 * Zenject installer that registers the Algoryx-based services. It binds the simulation plugin when
 * the mode calls for it, the collision services, the scene and cargo object managers, the network
 * physics manager, and a factory for user vehicles. Each binding goes to the type's interfaces, so
 * consumers must request those interfaces rather than the concrete classes.
 */
using Zenject;
using SimuZen.Vehicles;
using SimuZen.Services;
using UnityEngine;
using MineSim;
using SimuZen.Services.Algoryx;
using VehicleFactory;
using SimuZen.Services.Algoryx.Plugins;
using SimuZen.Services.Orchestrator.Plugins.AlgorixPlugin;
using Simuzen.DynamicObject.Services;   

public class MineSimAGXProductInstaller : ProductInstaller
{

    [Inject]
    private IContextService context;

  

    public override void InstallBindings()
    {
        InstallPlugins();
        /*
            AlgoryxCollisionsService and CargoCollisionPlugin must be added to the Contexto before others services that uses Algoryx stuff        
        */
        InstallAlgoryxService();
        InstallDymanicObjectsService();
        InstallNetworkPhysicsManager();
   

        // Consumers inject IFactory<int, Action<IUserVehicle>, IUserVehicle> and call Create, and
        // AlgoryxUserVehicleFactory builds each vehicle.
        Container.BindIFactory<int, System.Action<IUserVehicle>, IUserVehicle>().FromFactory<AlgoryxUserVehicleFactory>();
    }

    private void InstallNetworkPhysicsManager()
    {
        // FromNewComponentOnNewGameObject creates a new GameObject to host the component, and
        // AsSingle shares that one instance with every consumer.
        Container.BindInterfacesTo<AlgoryxNetworkPhysicsManager>().FromNewComponentOnNewGameObject().AsSingle();
    }

    private void InstallAlgoryxService()
    {             
        Container.BindInterfacesTo<AlgoryxCollisionsService>().AsSingle();
        Container.BindInterfacesTo<CargoCollisionPlugin>().AsSingle();
    }

    private void InstallDymanicObjectsService()   //DynamicObjetc.Services
    {
        Container.BindInterfacesTo<SceneObjectsService>().AsSingle();
        Container.BindInterfacesTo<AGXDynamicObjectsManager>().FromNewComponentOnNewGameObject().WithGameObjectName("AGXDynamicObjectsManager").AsSingle();

        Container.BindInterfacesTo<AGXStaticObjectsManager>().AsSingle();

        // UnderTransformGroup parents the new GameObject under a group object named CargoModules,
        // which also holds the module bound next.
        Container.BindInterfacesTo<CargoIsTranslatedBetweenZonesModule>().FromNewComponentOnNewGameObject().WithGameObjectName("CargoIsTranslatedModule").UnderTransformGroup("CargoModules").AsSingle();

        Container.BindInterfacesTo<CargoIsTranslatedCheckingDistance>().FromNewComponentOnNewGameObject().WithGameObjectName("CargoIsTranslatedCheckingDistance").UnderTransformGroup("CargoModules").AsSingle();
    }

    private void InstallPlugins()
    {
        // Instructor, replay and simulation modes all bind the same plugin; in any other mode no
        // plugin is bound.
        if(JALTALORMonoInstaller.SimMode.IsInstructorMode())
        Container.BindInterfacesTo<AlgoryxSimulationPlugin>().AsSingle();

        if (JALTALORMonoInstaller.SimMode.IsReplayMode())
            Container.BindInterfacesTo<AlgoryxSimulationPlugin>().AsSingle();

        if (JALTALORMonoInstaller.SimMode.IsSimulationMode())
            Container.BindInterfacesTo<AlgoryxSimulationPlugin>().AsSingle();
    }

    private void InstallTMUtils()
    {

        bool teachingToolEnabled = context.GetVariableValue<bool>("ExerciseType");
    }
}
