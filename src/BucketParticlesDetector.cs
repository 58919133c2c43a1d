/*
 * Declaring its own Start replaces the base terrain lookup, and Initialize does nothing.
 */
using UnityEngine;


public class BucketParticlesDetector: AGXParticlesDetector
{                
    void Start()
    {
        Initialize();
    }

    public override void Initialize()
    {
        return;        
    }
}
