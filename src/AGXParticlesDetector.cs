/*
 * Holds the deformable terrain used for particle detection and passes mass changes to listeners
 * through the OnMassVariation event. Start looks up a terrain in the scene when none was assigned,
 * then calls the virtual Initialize hook for subclasses. InitParticlesDetector repeats the lookup
 * without calling the hook, and SetDeformableTerrain replaces the reference outright.
 */
using UnityEngine;
using Simuzen.Algoryx.Databag;
using SimuZen.Services;

public class AGXParticlesDetector : MonoBehaviour
{    
    [SerializeField]
    public AGXUnity.Model.DeformableTerrain terrain;    
    private IDeformableTerrainsOperationsService _deformableTerrainsService;

    public delegate void MassVariation(float val);
    public event MassVariation OnMassVariation;

    public virtual void Initialize() { }

    public void CallOnMassVariation(float value)
    {
        // The null-conditional call makes raising the event do nothing when there are no
        // subscribers.
        OnMassVariation?.Invoke(value);
    }

    void Start()
    {
        // Unity's bool conversion is false both for an unassigned field and for a destroyed
        // object, so either case triggers the lookup; when the scene has several terrains,
        // FindAnyObjectByType returns whichever one it finds.
        if (!terrain)
        {
            terrain = FindAnyObjectByType<AGXUnity.Model.DeformableTerrain>();
            if (terrain)
                print("AGXParticlesDetector.Start: Terrain found: " + terrain);
            else
                print("AGXParticlesDetector.Start: Terrain not found");
        }
        Initialize();
    }

    public void InitParticlesDetector()
    {
        if (!terrain)
        {
            terrain = FindAnyObjectByType<AGXUnity.Model.DeformableTerrain>();
            if (terrain)
                print("AGXParticlesDetector.InitParticlesDetectorFromTM: Terrain found: " + terrain);
            else
                print("AGXParticlesDetector.InitParticlesDetectorFromTM: Terrain not found");
        }
    }

    public void SetDeformableTerrain(AGXUnity.Model.DeformableTerrain deformableTerrain)
    {
        terrain = deformableTerrain;
        print(gameObject.name +" AGXParticlesDetector Terrain asigned "+ terrain);
    }
}
