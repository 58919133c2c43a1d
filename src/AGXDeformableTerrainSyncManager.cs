/*
 * Pushes vertex height changes from terrainSim to terrainPI. A coroutine started in Start sends
 * the modified list every frequency seconds while that list holds entries. The M and B keys send
 * the modified or backup list on demand, passing a flag that says which kind was sent.
 * ResetModifiedVertex clears the source's modified list, and ModelDeformableTerrain calls it after
 * it applies a modified list.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class AGXDeformableTerrainSyncManager : MonoBehaviour
{
    [SerializeField]
    private float frequency = 0.05f;
    [SerializeField]
    private ModelDeformableTerrainSim terrainSim;

    [SerializeField]
    private ModelDeformableTerrainPI terrainPI; // In a proper implementation shuld be an interface ITerrainDeformable
    void Start()
    {
        StartCoroutine(SyncTerrainsCoroutine());
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.M)) //sendModifiedVertices
        {
            // Unlike the coroutine and the B key, M sends without checking that the list has any
            // entries.
            terrainPI.RequestSetHeightFromOtherTerrain(terrainSim.modifiedVertices, true);
        }
        else if (Input.GetKeyDown(KeyCode.B) && terrainSim.backUpVertices.Count > 0) //sendBackUpVertices
        {
            terrainPI.RequestSetHeightFromOtherTerrain(terrainSim.backUpVertices, false);
        }
    }

    private IEnumerator SyncTerrainsCoroutine()
    {
        while (true)
        {
            if (terrainSim.modifiedVertices.Count > 0)
            {
                terrainPI.RequestSetHeightFromOtherTerrain(terrainSim.modifiedVertices, true);
            }
            // The coroutine resumes on a frame once frequency seconds have passed, so 0.05 gives
            // at most about 20 pushes per second.
            yield return new WaitForSeconds(frequency);
        }
    }

    public void ResetModifiedVertex()
    {
        terrainSim.ClearModifiedVertices();
    }
}
