/*
 * Checks that a Scene ties the particle detectors to its terrain and forwards mass variations. It
 * also checks that, in each simulation mode, the container holds one AlgoryxSimulationPlugin
 * binding, one shared IDynamicObjectsManager, a cargo module under a CargoModules group and a
 * vehicle factory that hands out what it makes.
 */
using System;
using MineSim;
using Simuzen.DynamicObject.Services;
using SimuZen.Services.Orchestrator.Plugins.AlgorixPlugin;
using SimuZen.Vehicles;
using UnityEngine;
using Xunit;
using Zenject;

public class PlatformTests
{
    [Fact]
    public void DetectorsFindTheTerrainAndRaiseMassVariation()
    {
        var scene = new Scene(SimulationMode.Simulation);
        // This detector sits on an object of its own, not one the Scene built, so after the step
        // its terrain is expected to stay null.
        var bucketWithoutTerrain = new GameObject("Bucket2").AddComponent<BucketParticlesDetector>();
        var variation = 0f;
        scene.ParticlesDetector.OnMassVariation += value => variation = value;
        // The Step runs Start and then Update on each enabled behaviour, so the terrain checks
        // below see the detectors after their Start.
        Engine.Step();
        Assert.Same(scene.TerrainSim.Terrain, scene.ParticlesDetector.terrain);
        Assert.Same(scene.TerrainSim.Terrain, scene.BucketParticlesDetector.terrain);
        Assert.Null(bucketWithoutTerrain.terrain);
        scene.ParticlesDetector.CallOnMassVariation(2.5f);
        Assert.Equal(2.5f, variation);
    }

    [Theory]
    [InlineData(SimulationMode.Simulation)]
    [InlineData(SimulationMode.Instructor)]
    [InlineData(SimulationMode.Replay)]
    public void InstallerBindsTheServicesAndTheVehicleFactory(SimulationMode mode)
    {
        var container = new Scene(mode).Container;
        Assert.Single(container.Bindings, b => b.Concrete == typeof(AlgoryxSimulationPlugin));
        // Both resolves give one object, since a single binding keeps the first instance it
        // creates.
        Assert.Same(container.Resolve<IDynamicObjectsManager>(), container.Resolve<IDynamicObjectsManager>());
        var module = (Component)container.Resolve<ICargoIsTranslatedModule>();
        // The parent is the transform of the group object that GroupTransform made under that
        // name.
        Assert.Equal("CargoModules", module.transform.parent.name);
        IUserVehicle handed = null;
        // The factory passes the vehicle to the callback before returning it, so both references
        // must be the same object.
        var vehicle = container.Resolve<IFactory<int, Action<IUserVehicle>, IUserVehicle>>().Create(1, v => handed = v);
        Assert.Equal(1, vehicle.Id);
        Assert.Same(vehicle, handed);
    }
}
