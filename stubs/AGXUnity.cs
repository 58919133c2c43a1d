// Stand-in for the physics plug-in (AGXUnity, agx): not the physics engine, only the members this project calls.
// A step moves the constraints kinematically (no dynamics) and lists each terrain's changed vertices.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AGXUnity
{
    public class ScriptComponent : MonoBehaviour
    {
        protected virtual bool Initialize() => true;

        protected void Start() => Initialize();

        protected virtual void OnDestroy() { }
    }

    public class StepCallbackFunctions
    {
        public Action SimulationPost;
    }

    public class Simulation
    {
        public static Simulation Instance { get; } = new Simulation();
        public StepCallbackFunctions StepCallbacks { get; } = new StepCallbackFunctions();

        internal void Step(float dt)
        {
            foreach (var terrain in UnityEngine.Object.FindObjectsOfType<Model.DeformableTerrain>())
                terrain.Native.Step();
            foreach (var constraint in UnityEngine.Object.FindObjectsOfType<Constraint>())
                constraint.Step(dt);
            StepCallbacks.SimulationPost?.Invoke();
        }
    }

    public struct RangeReal
    {
        public float Min, Max;

        public RangeReal(float min, float max)
        {
            Min = min;
            Max = max;
        }
    }

    public class ElementaryConstraintController
    {
        public bool Enable { get; set; }
    }

    public class RangeController : ElementaryConstraintController
    {
        public RangeReal Range { get; set; } = new RangeReal(float.NegativeInfinity, float.PositiveInfinity);
    }

    public class TargetSpeedController : ElementaryConstraintController
    {
        public float Speed { get; set; }
    }

    public class LockController : ElementaryConstraintController
    {
        public float Position { get; set; }
        public bool enabled { get; set; } = true;
    }

    /// <summary>
    /// A one-degree-of-freedom joint; its position is an angle in radians for a hinge and a length for a prismatic.
    /// LinkedTo and LinkRatio stand for a linkage the physics would solve: the position follows the linked joint's.
    /// </summary>
    public class Constraint : ScriptComponent
    {
        private readonly List<ElementaryConstraintController> controllers = new List<ElementaryConstraintController>
        {
            new RangeController { Enable = true }, new TargetSpeedController { Enable = true }, new LockController()
        };
        private float position;
        public Constraint LinkedTo;
        public float LinkRatio;

        public float CurrentSpeed { get; private set; }

        public T GetController<T>() where T : ElementaryConstraintController => controllers.OfType<T>().First();

        public float GetCurrentAngle() => position;

        internal void Step(float dt)
        {
            var start = position;
            var locker = GetController<LockController>();
            var speed = GetController<TargetSpeedController>();
            var range = GetController<RangeController>();
            if (LinkedTo)
                position = LinkedTo.position * LinkRatio;
            else if (locker.Enable && locker.enabled)
                position = locker.Position;
            else if (speed.Enable)
                position += speed.Speed * dt;
            if (range.Enable)
                position = Math.Clamp(position, range.Range.Min, range.Range.Max);
            CurrentSpeed = (position - start) / dt;
        }
    }
}

namespace AGXUnity.Model
{
    public class DeformableTerrain : ScriptComponent
    {
        private agx.NativeTerrain native;

        public UnityEngine.Terrain Terrain => GetComponent<UnityEngine.Terrain>();
        public TerrainData TerrainData => Terrain.terrainData;
        public int TerrainDataResolution => TerrainData.heightmapResolution;
        public agx.NativeTerrain Native => native ??= new agx.NativeTerrain(TerrainData);
    }
}

namespace AGXUnity.Utils
{
    public class NativeHeights
    {
        public float[,] Heights;
    }

    public static class TerrainUtils
    {
        /// <summary>Gives the terrain's heights raised by the offset, as the native terrain takes them.</summary>
        public static NativeHeights WriteTerrainDataOffset(UnityEngine.Terrain terrain, float offset)
        {
            var heights = (float[,])terrain.terrainData.heights.Clone();
            for (var i = 0; i < heights.GetLength(0); i++)
                for (var j = 0; j < heights.GetLength(1); j++)
                    heights[i, j] += offset;
            return new NativeHeights { Heights = heights };
        }
    }

    public static class PropertySynchronizer
    {
        /// <summary>The stand-in's components hold no properties apart from their native objects.</summary>
        public static void Synchronize(object component) { }
    }
}

namespace agx
{
    public struct Vec2i
    {
        public long x, y;

        public Vec2i(long x, long y)
        {
            this.x = x;
            this.y = y;
        }
    }

    /// <summary>The native terrain; it shares its heights with the terrain's TerrainData, vertex (x, y) at [x, y].</summary>
    public class NativeTerrain
    {
        private readonly TerrainData data;
        private readonly List<Vec2i> changed = new List<Vec2i>();
        private List<Vec2i> modified = new List<Vec2i>();

        public NativeTerrain(TerrainData data) => this.data = data;

        /// <summary>The vertices whose height changed in the last step.</summary>
        public List<Vec2i> getModifiedVertices() => modified;

        public double getHeight(Vec2i vertex) => data.heights[vertex.x, vertex.y];

        public void setHeight(Vec2i vertex, double height)
        {
            data.heights[vertex.x, vertex.y] = (float)height;
            if (!changed.Contains(vertex))
                changed.Add(vertex);
        }

        public void setHeights(float[,] heights) => Array.Copy(heights, data.heights, heights.Length);

        internal void Step()
        {
            modified = changed.ToList();
            changed.Clear();
        }
    }

    /// <summary>The native side of a prismatic joint.</summary>
    public class Prismatic
    {
        private readonly AGXUnity.Constraint constraint;

        public Prismatic(AGXUnity.Constraint constraint) => this.constraint = constraint;

        public double getCurrentSpeed() => constraint.CurrentSpeed;
    }
}
