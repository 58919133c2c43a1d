/// <summary>
/// The simulated terrain's role: its changes are listed and sent to the second terrain, and its
/// heights are compared with those it started with.
/// </summary>
public class ModelDeformableTerrainSim : ModelDeformableTerrain
{
    public AGXUnity.Model.DeformableTerrain Terrain => GetComponent<AGXUnity.Model.DeformableTerrain>();

    public float[,] InitialHeights { get; private set; }

    protected override bool Initialize()
    {
        if (!base.Initialize())
            return false;

        InitialHeights = GetOriginaTerrainHeights();
        return true;
    }
}
