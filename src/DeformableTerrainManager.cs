/*
 * Indexes the scene's ModelDeformableTerrainSim components by id and moves heightmap changes
 * between terrains as (row, column, height) lists. Initialize must run first, because every
 * per-terrain method reads the dictionary it fills. ModifiedVerticesSinceConnection compares each
 * cell of the current heightmap with the terrain's initial heights. The static helpers pack such a
 * list into 12-byte records and gzip them, and the reverse helpers unpack them. SetTerrainHeights
 * writes a list back into both the Unity heightmap and the native AGX terrain.
 */
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System.IO.Compression;

public class DeformableTerrainManager 
{
    public Dictionary<int, ModelDeformableTerrainSim> DeformableTerrainsDict { get; set; } = new Dictionary<int, ModelDeformableTerrainSim>();

    public void Initialize()
    {
        // Dictionary.Add throws on a repeated terrainId, so ids must be unique and Initialize must
        // not run twice on the same manager.
        var terrains = GameObject.FindObjectsOfType<ModelDeformableTerrainSim>();

        foreach (var terrain in terrains)
        {
            DeformableTerrainsDict.Add(terrain.terrainId, terrain);
        }
    }

    public ModelDeformableTerrainSim GetTerrain(int terrainId)
    {
        // An id that Initialize did not add throws KeyNotFoundException here, and so does every
        // other per-terrain lookup in this class.
        return DeformableTerrainsDict[terrainId];
    }

    public int[] GetBackupVertices(int terrainId)
    {
        return DeformableTerrainsDict[terrainId].backUpVertices.ToArray();
    }

    public int[] GetModifiedVertices(int terrainId)
    {
        return DeformableTerrainsDict[terrainId].modifiedVertices.ToArray();
    }

    public void SetTerrainHeights(int terrainId, List<(int xPos, int yPos, float heightVertices)> modifiedVertices)
    {
        // Reads the whole heightmap so that only the listed cells change. The tuple's first field
        // is the first array index, matching what ModifiedVerticesSinceConnection produces, and an
        // index past the resolution throws.
        var currentHeights = GetAGXDeformableTerrainHeights(terrainId);

        foreach (var item in modifiedVertices)
        {
            var x = item.xPos;
            var y = item.yPos;
            var height = item.heightVertices;
            currentHeights[x, y] = height;           
        }

        SetAGXDeformableTerrainHeights(DeformableTerrainsDict[terrainId].Terrain, currentHeights);
    }

    public List<(int posX, int posY, float height)> ModifiedVerticesSinceConnection(int terrainId)
    {
        var heightmap = GetAGXDeformableTerrainHeights(terrainId);
        var originalHeightmap = DeformableTerrainsDict[terrainId].InitialHeights;

        var modifiedVertices = new List<(int posX, int posY, float height)>();

        for (var y = 0; y < heightmap.GetLength(0); y++)
        {
            for (var x = 0; x < heightmap.GetLength(1); x++)
            {
                // Uses exact float comparison, so any difference from InitialHeights is reported.
                // InitialHeights must be at least as large as the current heightmap.
                if (heightmap[y, x] != originalHeightmap[y, x])
                {
                    // The row index goes first, so the field named posX holds the array's first
                    // index; for example, a change at heightmap[4, 7] becomes (4, 7, h).
                    modifiedVertices.Add((y, x, heightmap[y, x]));
                }
            }
        }
        return modifiedVertices;
    }

    public static byte[] CompressModifiedVertices(List<(int posX, int posY, float height)> modifiedVertices)
    {  
        var data = ConvertToByteArray(modifiedVertices);
        return CompressByteArray(data);
    }

    public static byte[] ConvertToByteArray(List<(int posX, int posY, float height)> modifiedVertices)
    {
        int intSize = sizeof(int);
        int floatSize = sizeof(float);
        int tupleSize = (intSize * 2) + floatSize; // Size of (x, y, height)

        byte[] byteArray = new byte[modifiedVertices.Count * tupleSize];

        for (int i = 0; i < modifiedVertices.Count; i++)
        {
            var item = modifiedVertices[i];
            // Record i starts at byte i*12, with y at +4 and height at +8; for example, the third
            // record fills bytes 24 to 35. BitConverter uses the machine's byte order, so both
            // ends must share it.
            System.Buffer.BlockCopy(System.BitConverter.GetBytes(item.posX), 0, byteArray, i * tupleSize, intSize);
            System.Buffer.BlockCopy(System.BitConverter.GetBytes(item.posY), 0, byteArray, i * tupleSize + intSize, intSize);
            System.Buffer.BlockCopy(System.BitConverter.GetBytes(item.height), 0, byteArray, i * tupleSize + intSize * 2, floatSize);
        }

        return byteArray;
    }

    public static byte[] CompressByteArray(byte[] byteArray)
    {
        using (var outputStream = new MemoryStream())
        {
            using (var compressedStream = new GZipStream(outputStream, CompressionLevel.Optimal))
            {
                compressedStream.Write(byteArray, 0, byteArray.Length);
                // Closing the gzip stream writes its final block, and reading outputStream before
                // that would return incomplete data. MemoryStream.ToArray still works after the
                // gzip stream has closed it.
                compressedStream.Close();

                return outputStream.ToArray();
            }
        }
    }

    public static List<(int posX, int posY, float height)> DecompressModifiedVertices(byte[] compressedData)
    {
        var decompressData = DecompressByteArray(compressedData);
        return ConvertToModifiedVertices(decompressData);
    }

    public static byte[] DecompressByteArray(byte[] compressedData)
    {
        using (var inputStream = new MemoryStream(compressedData))
        {
            using (var decompressedStream = new GZipStream(inputStream, CompressionMode.Decompress))
            {
                using (var outputStream = new MemoryStream())
                {
                    decompressedStream.CopyTo(outputStream);
                    return outputStream.ToArray();
                }
            }
        }
    }

    public static List<(int posX, int posY, float height)> ConvertToModifiedVertices(byte[] byteArray)
    {
        int intSize = sizeof(int);
        int floatSize = sizeof(float);
        int tupleSize = (intSize * 2) + floatSize; // Size of (x, y, height)

        // Integer division drops any trailing bytes that don't fill a whole record; for example,
        // 37 bytes yield 3 vertices.
        int verticesCount = byteArray.Length / tupleSize;
        List<(int posX, int posY, float height)> modifiedVertices = new List<(int posX, int posY, float height)>(verticesCount);

        for (int i = 0; i < verticesCount; i++)
        {
            int xPos = System.BitConverter.ToInt32(byteArray, i * tupleSize);
            int yPos = System.BitConverter.ToInt32(byteArray, i * tupleSize + intSize);
            float height = System.BitConverter.ToSingle(byteArray, i * tupleSize + (intSize * 2));

            modifiedVertices.Add((xPos, yPos, height));
        }

        return modifiedVertices;
    }

    public static long GetSizeOfModifiedVertices(List<(int posX, int posY, float height)> vertices)
    {
        int intSize = sizeof(int);
        int floatSize = sizeof(float);
        int tupleSize = (intSize * 2) + floatSize; // Size of (x, y, height)

        // Gives the uncompressed size, equal to the length ConvertToByteArray returns for the same
        // list.
        return vertices.Count * tupleSize;
    }

    public float[,] GetAGXDeformableTerrainHeights(int terrainId)
    {
        var terrain = DeformableTerrainsDict[terrainId].Terrain;
        // Returns normalized Unity heights for a TerrainDataResolution-square area starting at the
        // origin, indexed [row, column].
        return terrain.TerrainData.GetHeights(0, 0, terrain.TerrainDataResolution, terrain.TerrainDataResolution);
    }

    private void SetAGXDeformableTerrainHeights(AGXUnity.Model.DeformableTerrain terrain, float[,] jaltalorHeights)
    {
        // A null array leaves both the Unity heights and the native heights unchanged.
        if (jaltalorHeights == null) { return; }

        terrain.TerrainData.SetHeights(0, 0, jaltalorHeights);

        // Runs after SetHeights, so the heights handed to the native terrain are built from the
        // Unity terrain that was just updated; the component's properties are synchronized last.
        var heights = AGXUnity.Utils.TerrainUtils.WriteTerrainDataOffset(terrain.Terrain, 0);
        terrain.Native.setHeights(heights.Heights);

        AGXUnity.Utils.PropertySynchronizer.Synchronize(terrain);
    }
}
