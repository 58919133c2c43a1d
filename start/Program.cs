/*
 * Runs the product headless from standard input. It builds a Scene, prints every container binding
 * and makes one vehicle through the resolved factory. Then it reads lines until input ends. A line
 * is either a host action (dig, pack, apply, boom, bucket, cab, mass) or key names held in that
 * frame. Either way Engine.Step runs one frame, after which the terrain change lists, the second
 * terrain's changed heights and the loader's state are printed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AGXUnity;
using MineSim;
using SimuZen.Vehicles;
using UnityEngine;
using VehicleDynamics;
using Zenject;

/// <summary>
/// The start: builds the scene in the sim mode given as argument, then runs one frame for each line of
/// standard input, a line holding the keys pressed in that frame or one host action.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        // Invariant culture makes float.Parse read "0.5" and the output write '.', whatever the
        // machine's locale.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        // With no argument the mode is Simulation. The name is matched ignoring case, and an
        // unknown name throws.
        var scene = new Scene(Enum.Parse<SimulationMode>(args.Length > 0 ? args[0] : "Simulation", true));
        Console.WriteLine("Installed in " + JALTALORMonoInstaller.SimMode + " mode:");
        foreach (var binding in scene.Container.Bindings)
        {
            var instance = binding.Instance(scene.Container);
            // Components also show their GameObject path; other instances don't.
            var place = instance is Component component ? " on " + Path(component.transform) : "";
            Console.WriteLine($"  {string.Join(", ", binding.Contracts.Select(c => c.Name))} -> {instance.GetType().Name}{(binding.Single ? " (single)" : "")}{place}");
        }
        // The callback passed to Create is what prints the made vehicle.
        var factory = scene.Container.Resolve<IFactory<int, Action<IUserVehicle>, IUserVehicle>>();
        factory.Create(1, vehicle => Console.WriteLine($"Factory made vehicle {vehicle.Id}: {vehicle.GetType().Name}"));
        scene.ParticlesDetector.OnMassVariation += value => Console.WriteLine("AGXParticlesDetector OnMassVariation " + value);
        scene.BucketParticlesDetector.OnMassVariation += value => Console.WriteLine("BucketParticlesDetector OnMassVariation " + value);

        string line;
        // ReadLine gives null at end of input, which ends the loop.
        while ((line = Console.ReadLine()) != null)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The second terrain's heights are taken before the frame so they can be compared
            // after it.
            var secondHeights = Heights(scene.TerrainPI);
            var keys = new List<KeyCode>();
            // A host action takes the whole line, so its words aren't read as keys. For "W D",
            // both keys are held for one frame. Enum.TryParse also accepts numeric strings as key
            // values.
            if (!HostAction(scene, words))
                foreach (var word in words)
                    if (Enum.TryParse(word, out KeyCode key))
                        keys.Add(key);
                    else
                        Console.WriteLine("Unknown key or action: " + word);
            // The frame runs even on an empty line or a host action, with no keys held.
            Engine.Step(keys.ToArray());
            Console.WriteLine("recent: " + Entries(scene.TerrainSim.modifiedVertices));
            Console.WriteLine("backup: " + Entries(scene.TerrainSim.backUpVertices));
            // Both height arrays come from the same terrain, so they have equal sizes.
            Console.WriteLine("second terrain changed: " + Changes(secondHeights, Heights(scene.TerrainPI)));
            PrintLoader(scene);
        }
    }

    /// <summary>
    /// Returns true if the first word names an action. Missing words throw
    /// IndexOutOfRangeException, and bad numbers throw from Parse.
    /// </summary>
    private static bool HostAction(Scene scene, string[] words)
    {
        // An empty line gives null here, which matches no case.
        switch (words.FirstOrDefault())
        {
            case "dig":
                // dig x y h sets one height on the simulated terrain's native side, e.g. "dig 3 4
                // 0.2".
                scene.TerrainSim.Terrain.Native.setHeight(new agx.Vec2i(int.Parse(words[1]), int.Parse(words[2])), float.Parse(words[3]));
                return true;
            case "pack":
                // pack n lists the vertices modified since connection n, compresses them and
                // prints them as base64.
                var modified = scene.TerrainManager.ModifiedVerticesSinceConnection(int.Parse(words[1]));
                var packed = DeformableTerrainManager.CompressModifiedVertices(modified);
                Console.WriteLine($"{modified.Count} vertices, {DeformableTerrainManager.GetSizeOfModifiedVertices(modified)} bytes unpacked: {Convert.ToBase64String(packed)}");
                return true;
            case "apply":
                // apply n data is the inverse of pack: it decodes base64 written by pack and hands
                // the vertices to terrain n.
                var vertices = DeformableTerrainManager.DecompressModifiedVertices(Convert.FromBase64String(words[2]));
                scene.TerrainManager.SetTerrainHeights(int.Parse(words[1]), vertices);
                Console.WriteLine($"applied {vertices.Count} vertices: " + string.Join(" ", vertices.Select(v => $"({v.posX},{v.posY})={v.height}")));
                return true;
            case "boom":
                // Setting a boom or bucket command also hands the machine to the remote controls.
                scene.Loader.NormalizedBoomSpeedCmd = float.Parse(words[1]);
                scene.Remote(true);
                return true;
            case "bucket":
                scene.Loader.NormalizedBucketSpeedCmd = float.Parse(words[1]);
                scene.Remote(true);
                return true;
            case "cab":
                scene.Remote(false);
                return true;
            case "mass":
                // Both detectors receive the same mass value.
                scene.ParticlesDetector.CallOnMassVariation(float.Parse(words[1]));
                scene.BucketParticlesDetector.CallOnMassVariation(float.Parse(words[1]));
                return true;
        }
        return false;
    }

    private static void PrintLoader(Scene scene)
    {
        var loader = scene.Loader;
        var driveTrain = loader.GetComponent<WheelLoaderDriveTrain>();
        var gearBox = loader.GetComponent<XEGearBox>();
        var throttle = loader.GetComponent<XEThrottle>();
        var brakes = loader.GetComponent<XEBrakes>();
        // The bucket range is printed because the loader's curves may change it.
        var bucketRange = scene.BucketPrismatic.GetController<RangeController>().Range;
        Console.WriteLine($"loader: engine {(driveTrain.IsEngineStarted() ? "on" : "off")}, gear {gearBox.Lever}{gearBox.Gear}, "
            + $"throttle {throttle.NormalizedThrottle}{(throttle.IsThrottleLocked ? " locked" : "")}, brake {brakes.NormalizedBrake}, parking {brakes.ParkingBrake}, "
            + $"clutch {driveTrain.Clutch}, controller {(loader.controllerEnabled ? "remote" : "cab")}");
        Console.WriteLine($"  boom {Joint(scene.BoomPrismatic)}; bucket {Joint(scene.BucketPrismatic)}; BoomValue {loader.BoomValue:0.#}, BucketValue {loader.BucketValue:0.#}, "
            + $"bucket range [{bucketRange.Min:0.###}, {bucketRange.Max:0.###}]");
        Console.WriteLine($"  IsUnloadingPosition {loader.IsUnloadingPosition}, IsUnloading {loader.IsUnloading}, floating {loader.IsFloatingModeEnabled()}, "
            + $"kickout boom {loader.KickoutBoomButtonActive} bucket {loader.KickoutBucketButtonActive}, hydraulic lock {loader.IsHydraulicLocked()}, steer {loader.GetNormalizedCurrentSteer():0.###}");
    }

    private static string Joint(Constraint joint)
    {
        var speed = joint.GetController<TargetSpeedController>();
        var locker = joint.GetController<LockController>();
        // The lock shows as on only when both of its flags are set.
        return $"{joint.GetCurrentAngle():0.###} speed {(speed.Enable ? speed.Speed.ToString("0.###") : "off")} lock {(locker.Enable && locker.enabled ? "on" : "off")} range {(joint.GetController<RangeController>().Enable ? "on" : "off")}";
    }

    private static float[,] Heights(Component terrain)
    {
        var data = terrain.GetComponent<Terrain>().terrainData;
        // This reads the full square heightmap, resolution by resolution.
        return data.GetHeights(0, 0, data.heightmapResolution, data.heightmapResolution);
    }

    private static string Changes(float[,] before, float[,] after)
    {
        var changes = new List<string>();
        for (var x = 0; x < after.GetLength(0); x++)
            for (var y = 0; y < after.GetLength(1); y++)
                if (before[x, y] != after[x, y])
                    changes.Add($"({x},{y})={after[x, y]}");
        return string.Join(" ", changes);
    }

    /// <summary>The list's entries, slots other than -1, each packed as 10 bits of x, y and height in tenths.</summary>
    private static string Entries(List<int> slots) =>
        string.Join(" ", slots.Where(s => s != -1).Select(s => $"({s >> 20 & 0x3FF},{s >> 10 & 0x3FF})={(s & 0x3FF) / 10f}"));

    /// <summary>
    /// Joins names from the root down, e.g. "WheelLoader" for a root object.
    /// </summary>
    private static string Path(Transform transform) => (transform.parent ? Path(transform.parent) + "/" : "") + transform.name;
}
