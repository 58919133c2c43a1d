/*
 * Checks how height changes on the scene's first terrain are recorded, carried to a second terrain
 * and packed to bytes and back. Heights are set straight on the native terrain, then frames are
 * stepped so the scene's components pick the changes up. The slot values asserted read as x << 20
 * | y << 10 | height in tenths, truncated, with -1 for an empty slot: (5, 3, 2.37) gives 5 << 20 |
 * 3 << 10 | 23. The tests run one at a time because the engine stub keeps its objects and
 * coroutines in static fields.
 */
using System.Collections.Generic;
using System.Linq;
using agx;
using MineSim;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class TerrainTests
{
    private readonly Scene scene = new Scene(SimulationMode.Simulation);

    /// <summary>
    /// This changes the first terrain directly, outside any component, the way digging would.
    /// </summary>
    private void Dig(int x, int y, float height) => scene.TerrainSim.Terrain.Native.setHeight(new Vec2i(x, y), height);

    /// <summary>
    /// This is the second terrain, the one that receives synced heights.
    /// </summary>
    private NativeTerrain Second => scene.TerrainPI.GetComponent<AGXUnity.Model.DeformableTerrain>().Native;

    private static void Frames(int count)
    {
        for (var i = 0; i < count; i++)
            Engine.Step();
    }

    [Fact]
    public void PeriodicSyncSendsTheChangeInTenthsAndClearsTheRecentList()
    {
        // The first Step gives every behaviour its Start before any height changes.
        Engine.Step();
        Dig(5, 3, 2.37f);
        Frames(5);
        // 2.37 arrives as 2.3: the sync carries whole tenths and drops the rest.
        Assert.Equal(2.3, Second.getHeight(new Vec2i(5, 3)), 5);
        // After the send, every slot of the recent list is back to -1, the empty marker.
        Assert.All(scene.TerrainSim.modifiedVertices, slot => Assert.Equal(-1, slot));
    }

    [Fact]
    public void MSendsTheRecentListAndBTheBackup()
    {
        // With the frequency raised, this test expects changes to reach the second terrain through
        // the M and B keys rather than the timed send the first test waits for.
        Scene.Set(scene.SyncManager, "frequency", 1000f);
        Engine.Step();
        Dig(5, 3, 2.37f);
        Engine.Step(KeyCode.M);
        Engine.Step();
        Assert.Equal(2.3, Second.getHeight(new Vec2i(5, 3)), 5);

        Second.setHeight(new Vec2i(5, 3), 0);
        // The second terrain was zeroed after M, so 2.3 coming back shows that the backup still
        // held the change after the recent list was sent.
        Engine.Step(KeyCode.B);
        Engine.Step();
        Assert.Equal(2.3, Second.getHeight(new Vec2i(5, 3)), 5);
    }

    [Fact]
    public void ChangesSinceTheStartReachAnotherTerrainPacked()
    {
        Engine.Step();
        Dig(5, 3, 2.37f);
        Dig(0, 7, 1f);
        Engine.Step();
        var packed = DeformableTerrainManager.CompressModifiedVertices(scene.TerrainManager.ModifiedVerticesSinceConnection(1));

        var other = new Scene(SimulationMode.Simulation);
        Engine.Step();
        other.TerrainManager.SetTerrainHeights(1, DeformableTerrainManager.DecompressModifiedVertices(packed));
        // Full heights survive packing, not tenths, and the entries come back with (0, 7) ahead of
        // (5, 3), not in the order they were dug.
        Assert.Equal(new[] { (0, 7, 1f), (5, 3, 2.37f) }, other.TerrainManager.ModifiedVerticesSinceConnection(1));
        Assert.Equal(2.37, other.TerrainSim.Terrain.Native.getHeight(new Vec2i(5, 3)), 5);
    }

    [Fact]
    public void UnpackingDropsTrailingBytes()
    {
        var bytes = DeformableTerrainManager.ConvertToByteArray(new List<(int, int, float)> { (5, 3, 2.37f) }).Concat(new byte[] { 7, 7 }).ToArray();
        // Two bytes too few for an entry are left over after the one entry and are dropped when
        // unpacking.
        Assert.Equal(new[] { (5, 3, 2.37f) }, DeformableTerrainManager.DecompressModifiedVertices(DeformableTerrainManager.CompressByteArray(bytes)));
    }

    [Fact]
    public void AFullRecentListOverwritesItsOldestSlots()
    {
        Scene.Set(scene.SyncManager, "frequency", 1000f);
        Engine.Step();
        // These 300 digs cover x 0 to 9 and y 0 to 29, all in one frame.
        for (var i = 0; i < 300; i++)
            Dig(i / 30, i % 30, 1);
        Engine.Step();
        Dig(20, 0, 1);
        Engine.Step();
        Dig(21, 0, 1);
        Engine.Step();
        // The expected values read as the list filling with the 300 earlier digs: (20, 0) and (21,
        // 0) replace (0, 0) and (0, 1) in slots 0 and 1, and slot 2 still holds (0, 2), which is 2
        // << 10 | 10.
        Assert.Equal(new[] { 20 << 20 | 10, 21 << 20 | 10, 2 << 10 | 10 }, scene.TerrainSim.modifiedVertices.Take(3));
    }

    [Fact]
    public void AfterClearingTheBackupNewChangesFillItAndBSendsThem()
    {
        Scene.Set(scene.SyncManager, "frequency", 1000f);
        Engine.Step();
        scene.TerrainSim.ClearBackupVertices();
        Dig(5, 3, 2.37f);
        Engine.Step(KeyCode.B);
        Engine.Step();
        // The backup still counts 900 slots after being cleared and refilled.
        Assert.Equal(900, scene.TerrainSim.backUpVertices.Count);
        Assert.Equal(2.3, Second.getHeight(new Vec2i(5, 3)), 5);
    }

    [Fact]
    public void AVertexPackedToZeroIsAnEntryLikeAnyOther()
    {
        Scene.Set(scene.SyncManager, "frequency", 1000f);
        Engine.Step();
        // 0.05 is 0 tenths at (0, 0), so this vertex packs to 0, and later to 0 again for 0.07.
        Dig(0, 0, 0.05f);
        Engine.Step();
        Dig(0, 0, 0.07f);
        Dig(5, 3, 2.37f);
        Engine.Step();
        // 0 counts as a filled slot, unlike -1, and the repeated (0, 0) appears once.
        Assert.Equal(new[] { 0, 5 << 20 | 3 << 10 | 23 }, scene.TerrainSim.backUpVertices.Where(slot => slot != -1));
        // The recent list also holds (0, 0) only once, after two frames that both changed it.
        Assert.Single(scene.TerrainSim.modifiedVertices, slot => slot == 0);
    }
}
