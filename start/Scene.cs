/*
 * Builds the scene headless. It creates two terrains and wires the sync manager to both, then sets
 * up the particle detectors. Next it sets the sim mode, binds the context service and installs the
 * product into the container. Last it builds the wheel loader's joints and components. Private
 * serialized fields are filled through Set, by reflection.
 */
using System.Reflection;
using AGXUnity;
using MineSim;
using Mock;
using SimuZen.Services;
using UnityEngine;
using VehicleDynamics;
using VehicleDynamics.AGX;
using VehicleDynamics.ComponentBasedModel;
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
    /// <summary>
    /// Created with the Scene and initialized once the terrains exist.
    /// </summary>
    public DeformableTerrainManager TerrainManager = new DeformableTerrainManager();
    public AGXParticlesDetector ParticlesDetector;
    public BucketParticlesDetector BucketParticlesDetector;
    public DiContainer Container = new DiContainer();
    public Constraint BoomPrismatic;
    public Constraint BucketPrismatic;
    public Constraint SteerHinge;
    public WheelLoaderController Loader;

    public Scene(SimulationMode mode)
    {
        // Engine.Reset runs before any object of this scene is created.
        Engine.Reset();
        TerrainSim = NewTerrain<ModelDeformableTerrainSim>("TerrainSim");
        // Only the simulated terrain gets an id, and it is the one whose vertex lists Program
        // prints.
        TerrainSim.terrainId = 1;
        Set(TerrainSim, "allowUpdateModifiedAndBackupVertices", true);
        TerrainPI = NewTerrain<ModelDeformableTerrainPI>("TerrainPI");
        SyncManager = new GameObject("SyncManager").AddComponent<AGXDeformableTerrainSyncManager>();
        // The links run both ways: the manager knows both terrains, and the second terrain knows
        // the manager.
        Set(SyncManager, "terrainSim", TerrainSim);
        Set(SyncManager, "terrainPI", TerrainPI);
        Set(TerrainPI, "syncManager", SyncManager);
        TerrainManager.Initialize();

        ParticlesDetector = new GameObject("ParticlesDetector").AddComponent<AGXParticlesDetector>();
        BucketParticlesDetector = new GameObject("Bucket").AddComponent<BucketParticlesDetector>();
        // The bucket detector watches the simulated terrain, not the second one.
        BucketParticlesDetector.SetDeformableTerrain(TerrainSim.Terrain);

        // The mode is set before the installer is added, so it is in place during install. Program
        // prints it afterwards.
        JALTALORMonoInstaller.SimMode = mode;
        Container.BindInterfacesTo<ContextService>().AsSingle();
        Container.Install(new GameObject("MineSimAGX").AddComponent<MineSimAGXProductInstaller>());
        NewWheelLoader();
    }

    /// <summary>
    /// The wheel loader as its prefab has it. The boom and bucket hinges follow their cylinders by a
    /// fixed ratio, standing for the linkage; the bucket's range comes from the curves.
    /// </summary>
    private void NewWheelLoader()
    {
        // Ranges are lengths: the boom cylinder moves from -0.2 to 0.6, and the bucket cylinder
        // from -0.5 to 0.5.
        BoomPrismatic = NewConstraint("BoomPrismatic", -0.2f, 0.6f);
        BucketPrismatic = NewConstraint("BucketPrismatic", -0.5f, 0.5f);
        var boomHinge = NewConstraint("BoomHinge", float.NegativeInfinity, float.PositiveInfinity);
        // The hinge's position is -2.7 times the cylinder's, so 0.4 gives -1.08. Its infinite
        // range means only the cylinder's range limits it.
        boomHinge.LinkedTo = BoomPrismatic;
        boomHinge.LinkRatio = -2.7f;
        var bucketHinge = NewConstraint("BucketHinge", float.NegativeInfinity, float.PositiveInfinity);
        bucketHinge.LinkedTo = BucketPrismatic;
        bucketHinge.LinkRatio = 1.5f;
        // The steer range is ±0.7 radians. SteerSingleHingeAGX maps it to 0..1, so 0 is 0.5.
        SteerHinge = NewConstraint("SteerHinge", -0.7f, 0.7f);

        var gameObject = new GameObject("WheelLoader");
        gameObject.AddComponent<ComponentContainer>();
        // The cab starts in control, matching controllerEnabled's default of false.
        gameObject.AddComponent<MockWheelLoaderInput>().externalInputsEnabled = true;
        gameObject.AddComponent<WheelLoaderInputManager>();
        gameObject.AddComponent<WheelLoaderDriveTrain>();
        gameObject.AddComponent<XEGearBox>();
        gameObject.AddComponent<XEThrottle>();
        gameObject.AddComponent<XEBrakes>();
        gameObject.AddComponent<HydraulicLockSwitch>();
        Set(gameObject.AddComponent<SteerSingleHingeAGX>(), "steerHinge", SteerHinge);
        Loader = gameObject.AddComponent<WheelLoaderController>();
        Set(Loader, "BoomPrismatic", BoomPrismatic);
        Set(Loader, "BucketPrismatic", BucketPrismatic);
        Set(Loader, "_boomHinge", boomHinge);
        Set(Loader, "_bucketHinge", bucketHinge);
        // The minimum stays at -0.5. The maximum rises from 0.5 at key 0 to 0.9 at key 90.
        Set(Loader, "bucketMinRangeCurve", new AnimationCurve(new Keyframe(0, -0.5f)));
        Set(Loader, "bucketMaxRangeCurve", new AnimationCurve(new Keyframe(0, 0.5f), new Keyframe(90, 0.9f)));
    }

    private static Constraint NewConstraint(string name, float min, float max)
    {
        var constraint = new GameObject(name).AddComponent<Constraint>();
        // Each new constraint gets only a range. Its other controllers keep their defaults.
        constraint.GetController<RangeController>().Range = new RangeReal(min, max);
        return constraint;
    }

    /// <summary>The platform's remote controls take the machine from the cab, or give it back.</summary>
    public void Remote(bool taken)
    {
        // The two flags are always set opposite, so exactly one side holds the machine.
        Loader.controllerEnabled = taken;
        Loader.GetComponent<MockWheelLoaderInput>().externalInputsEnabled = !taken;
    }

    private static T NewTerrain<T>(string name) where T : ModelDeformableTerrain
    {
        var gameObject = new GameObject(name);
        // Resolution 33 gives a 33 by 33 heightmap, shared by the Terrain and its collider.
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
        FieldInfo info;
        // The loop walks up the base types until one declares the field, which is how inherited
        // private fields are found. A name no type declares runs the loop past object and throws
        // NullReferenceException.
        for (var type = target.GetType(); (info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) == null; type = type.BaseType) { }
        info.SetValue(target, value);
    }
}
