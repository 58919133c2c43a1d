/// <summary>
/// The second terrain's role: it takes the heights sent from the simulated terrain.
/// </summary>
public class ModelDeformableTerrainPI : ModelDeformableTerrain
{
}
