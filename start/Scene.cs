using System.Reflection;
using MineSim;
using SimuZen.Services;
using UnityEngine;
using Zenject;

/// <summary>
/// The host's part: builds what the scene file would, with its serialized fields, and installs the
/// product the way the platform does.
/// </summary>
public class Scene
{
    public ModelDeformableTerrainSim TerrainSim;
    public ModelDeformableTerrainPI TerrainPI;
    public AGXDeformableTerrainSyncManager SyncManager;
    public DeformableTerrainManager TerrainManager = new DeformableTerrainManager();
    public AGXParticlesDetector ParticlesDetector;
    public BucketParticlesDetector BucketParticlesDetector;
    public DiContainer Container = new DiContainer();

    public Scene(SimulationMode mode)
    {
        Engine.Reset();
        TerrainSim = NewTerrain<ModelDeformableTerrainSim>("TerrainSim");
        TerrainSim.terrainId = 1;
        Set(TerrainSim, "allowUpdateModifiedAndBackupVertices", true);
        TerrainPI = NewTerrain<ModelDeformableTerrainPI>("TerrainPI");
        SyncManager = new GameObject("SyncManager").AddComponent<AGXDeformableTerrainSyncManager>();
        Set(SyncManager, "terrainSim", TerrainSim);
        Set(SyncManager, "terrainPI", TerrainPI);
        Set(TerrainPI, "syncManager", SyncManager);
        TerrainManager.Initialize();

        ParticlesDetector = new GameObject("ParticlesDetector").AddComponent<AGXParticlesDetector>();
        BucketParticlesDetector = new GameObject("Bucket").AddComponent<BucketParticlesDetector>();
        BucketParticlesDetector.SetDeformableTerrain(TerrainSim.Terrain);

        JALTALORMonoInstaller.SimMode = mode;
        Container.BindInterfacesTo<ContextService>().AsSingle();
        Container.Install(new GameObject("MineSimAGX").AddComponent<MineSimAGXProductInstaller>());
    }

    private static T NewTerrain<T>(string name) where T : ModelDeformableTerrain
    {
        var gameObject = new GameObject(name);
        var terrainData = new TerrainData { heightmapResolution = 33 };
        gameObject.AddComponent<Terrain>().terrainData = terrainData;
        gameObject.AddComponent<TerrainCollider>().terrainData = terrainData;
        gameObject.AddComponent<AGXUnity.Model.DeformableTerrain>();
        var model = gameObject.AddComponent<T>();
        Set(model, "terrainCollider", gameObject.GetComponent<TerrainCollider>());
        return model;
    }

    /// <summary>Sets a serialized field, as loading the scene file does.</summary>
    public static void Set(object target, string field, object value)
    {
        var type = target.GetType();
        while (type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) == null)
            type = type.BaseType;
        type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);
    }
}
