/*
 * Records where the AGX deformable terrain changes and applies height changes received from
 * elsewhere. Initialize subscribes OnPostStepForward to the simulation's post-step callback. After
 * each step, when enabled, up to 300 changed vertices are copied into modifiedVertices and merged
 * into the 900-slot backUpVertices. Each entry packs x, y and ten times the height into one int,
 * and -1 marks an empty slot. RequestSetHeightFromOtherTerrain only stores a list and a flag, and
 * the next post step writes those heights into the native terrain.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using AGXUnity.Utils;
using AGXUnity.Model;

public class ModelDeformableTerrain : AGXUnity.ScriptComponent
{
    public int terrainId;

    [UnityEngine.HideInInspector]
    public List<int> modifiedVertices;
    [UnityEngine.HideInInspector]
    public List<int> backUpVertices;
    [SerializeField]
    private bool allowUpdateModifiedAndBackupVertices;
    [SerializeField]
    private AGXDeformableTerrainSyncManager syncManager;
    private bool allowUpdateHeight;
    private int modifiedVerticesBufferLengt = 300;    
    private int modifiedVerticesBufferIndex = -1;
    private int backupVerticesBufferIndex = -1;    
    private int backupVerticesMultiplier = 3;
    private AGXUnity.Model.DeformableTerrain terrain;
    private List<int> verticesFromOtherTerrain;
    [SerializeField]
    private TerrainCollider terrainCollider;
    private int heightmapWidth;
    private int heightmapHeight;
    private bool gotModifiedVertices;

    protected override bool Initialize()
    {
        if (!terrain)
            terrain = GetComponent<AGXUnity.Model.DeformableTerrain>();

        if (!terrain)
        {
            Debug.LogError("ModelDeformableTerrain: Terrain not found");
            return false;
        }

        // Building the lists from an array gives them a Count of 300 and 900, which the
        // index-based writes below rely on; a capacity alone would leave Count at zero.
        modifiedVertices = new List<int>(new int[modifiedVerticesBufferLengt]);
        backUpVertices = new List<int>(new int[backupVerticesMultiplier * modifiedVerticesBufferLengt]);

        heightmapWidth = terrainCollider.terrainData.heightmapResolution;
        heightmapHeight = terrainCollider.terrainData.heightmapResolution;
        modifiedVerticesBufferIndex = 0;
        backupVerticesBufferIndex = 0;
        InitilizeModifiedVerticesList();
        InitilizeBackupVerticesList();

        print("heightmapWidth " + heightmapWidth + " heightmapHeight " + heightmapHeight);

        AGXUnity.StepCallbackFunctions callbackFunctions = AGXUnity.Simulation.Instance.StepCallbacks;

        callbackFunctions.SimulationPost += OnPostStepForward;

        return true;
    }

    protected override void OnDestroy()
    {
        AGXUnity.Simulation.Instance.StepCallbacks.SimulationPost -= OnPostStepForward;
        base.OnDestroy();
    }

    private void InitilizeModifiedVerticesList()
    {
        modifiedVerticesBufferIndex = 0;

        for (int i = 0; i < modifiedVertices.Count; i++)
        {
            modifiedVertices[i] = -1;
        }
    }

    private void InitilizeBackupVerticesList()
    {
        for (int i = 0; i < backUpVertices.Count; i++)
        {
            backUpVertices[i] = -1;
        }
    }


    private void OnPostStepForward()
    {
        if (allowUpdateModifiedAndBackupVertices)
        {
            // Code before the coroutine's only yield runs immediately inside StartCoroutine, so
            // the lists are updated during this step; the yield only ends the coroutine on a later
            // frame.
            StartCoroutine("UpdateModifiedAndBackupVertexList");
        }

        if (allowUpdateHeight)
        {
            // Heights are written here, between simulation steps, rather than when the request
            // arrives. Only a reference to the list was stored, so it is read in whatever state it
            // is in now.
            SetHeightFromVerticesList(verticesFromOtherTerrain);
            if(gotModifiedVertices)
            {
                // After a modified list is applied, the sync manager clears the source's modified
                // list so the same changes are not sent again; backup lists are left as they are.
                syncManager.ResetModifiedVertex();
            }
            allowUpdateHeight = false;
        }        
    }

    private IEnumerator UpdateModifiedAndBackupVertexList()
    {
        var modifiedVerticesVector = terrain.Native.getModifiedVertices();
        // Only the first 300 reported vertices are recorded in each step.
        var commonLength = Mathf.Min(modifiedVerticesBufferLengt, modifiedVerticesVector.Count);
        if (modifiedVerticesVector.Count > 0)
        {
            for (int i = 0; i < commonLength; i++)
            {
                var modifiedVertexPos = modifiedVerticesVector[i];
                // Multiplying by ten and truncating keeps one decimal: 12.34 becomes 123, which
                // SetHeightFromVerticesList turns back into 12.3.
                var height = (int)((float)terrain.Native.getHeight(modifiedVertexPos) * 10);
                CompressAndAddVertex((int)modifiedVertexPos.x, (int)modifiedVertexPos.y, height);
            }

            AddVerticesToBackup();
        }
        yield return null;
    }

    private void CompressAndAddVertex(int x, int y, int auxHeight)
    {
        // A linear search by position replaces the height of a vertex that is already buffered, so
        // each position appears at most once.
        for (int i = 0; i < modifiedVertices.Count; i++)
        {
            if (modifiedVertices[i] >= 0)
            {
                var compressedInfo = modifiedVertices[i];

                DecompressVertexInfo(compressedInfo, out int posX, out int posY, out int height);
                if (x == posX && y == posY)
                {
                    modifiedVertices[i] = CompressVertexInfo(posX, posY, auxHeight);
                    return;
                }
            }
        }        
        
        var compressedVertexInfo = CompressVertexInfo(x, y, auxHeight);
        CustomAddVertex(compressedVertexInfo);
    }

    private void CustomAddVertex(int compressedInfo)
    {        
        //Busco el primer vertice que no este activo y me acomdo a ese espacio
        int firstEmptyElementIndex = modifiedVertices.IndexOf(-1);

        if (firstEmptyElementIndex != -1)
        {
            modifiedVertices[firstEmptyElementIndex] = compressedInfo;
            return;
        }

        // When no slot is free, slots are overwritten in turn starting at
        // modifiedVerticesBufferIndex; for example, after slot 299 is written the index wraps to
        // 0.
        modifiedVertices[modifiedVerticesBufferIndex] = compressedInfo;
        modifiedVerticesBufferIndex++;

        if (modifiedVerticesBufferIndex >= modifiedVertices.Count)
        {
            modifiedVerticesBufferIndex = 0;            
        }
    }

    private void AddVerticesToBackup()
    {
        for (int i = 0; i < modifiedVertices.Count; i++)
        {
            if (modifiedVertices[i] >= 0)
            {
                var newCompressedVertexInfo = modifiedVertices[i];
                DecompressVertexInfo(newCompressedVertexInfo, out int newPosX, out int newPosY, out int newHeight);
                bool found = false;

                for (int j = 0; j < backUpVertices.Count; j++)
                {
                    // Slots fill from the lowest -1 and are only reset all at once, so the first
                    // -1 marks the end of the stored entries.
                    if (backUpVertices[j] < 0)
                        break;

                    var prevCompressedVertexInfo = backUpVertices[j];
                    DecompressVertexInfo(prevCompressedVertexInfo, out int prevPosX, out int prevPosY, out int _);
                    if (newPosX == prevPosX && newPosY == prevPosY)
                    {
                        // The backup slot stays the same but takes the newer height.
                        backUpVertices[j] = CompressVertexInfo(prevPosX, prevPosY, newHeight);
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    //Busco el primer vertice que no este activo y me acomdo a ese espacio
                    int firstEmptyElementIndex = backUpVertices.IndexOf(-1);

                    if (firstEmptyElementIndex != -1)
                    {
                        backUpVertices[firstEmptyElementIndex] = newCompressedVertexInfo;
                    }
                    else
                    {
                        // Once all 900 slots are used, slots are overwritten in turn, wrapping at
                        // the end as in CustomAddVertex.
                        backUpVertices[backupVerticesBufferIndex] = newCompressedVertexInfo;
                        backupVerticesBufferIndex ++;

                        if (backupVerticesBufferIndex >= backUpVertices.Count)
                        {
                            backupVerticesBufferIndex = 0;
                        }
                    }
                }
            }
            else
            {
                //no hay mas info que copiar
                return;
            }
        }
    }
    
    private int CompressVertexInfo(int posX, int posY, int height)
    {
        // Bits 20 to 29 hold x, bits 10 to 19 hold y and bits 0 to 9 hold the height. With every
        // field within 0 to 1023, each field decodes intact and the packed value stays
        // non-negative, so it cannot equal the -1 marker. Example: (5, 3, 123) packs to 5242880 +
        // 3072 + 123 = 5246075.
        return posX << 20 | posY << 10 | height;
    }

    private void DecompressVertexInfo(int compressVertexInfo, out int posX, out int posY, out int height)
    {
        posX = (compressVertexInfo >> 20) & 0x3FF;
        posY = (compressVertexInfo >> 10) & 0x3FF;
        // Reverses the packing: 5246075 gives x = 5, y = 3 and height = 123.
        height = compressVertexInfo & 0x3FF;
    }

    public void SetHeightFromVerticesList(List<int> verticesList)
    {
        for (int i = 0; i < verticesList.Count; i++)
        {
            if (verticesList[i] >= 0)
            {
                DecompressVertexInfo(verticesList[i], out int x, out int y, out int height);
                var pos = new agx.Vec2i(x, y);
                var asignedHeight = (float)height / 10;

                terrain.Native.setHeight(pos, asignedHeight);
            }
        }
    }

    public void RequestSetHeightFromOtherTerrain(List<int> verticesCompressed, bool modified)
    {
        // A second request before the next post step replaces the first, so only the latest list
        // is applied.
        gotModifiedVertices = modified;
        allowUpdateHeight = true;
        verticesFromOtherTerrain = verticesCompressed;
    }


    public void ClearModifiedVertices()
    {
        InitilizeModifiedVerticesList();
    }

    public void ClearBackupVertices()
    {
        // Resetting the index as well makes later overwrites start again at slot 0.
        backupVerticesBufferIndex = 0;
        InitilizeBackupVerticesList();
    }

    public float[,] GetOriginaTerrainHeights()
    {
        // Reads the collider's terrain data rather than the AGX terrain, as a
        // heightmapResolution-square array indexed [row, column].
        return terrainCollider.terrainData.GetHeights(0, 0, heightmapWidth, heightmapHeight);
    }
}
