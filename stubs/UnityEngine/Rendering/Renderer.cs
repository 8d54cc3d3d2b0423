/* Stand-in for Unity's Renderer and MeshRenderer: material slots, the switches the plug-in sets,
   and world bounds from the MeshFilter's mesh moved by the transform. Nothing is drawn. */
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode
    {
        Object = 1,
        ForceNoMotion = 2
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];

        // Renderer is no Behaviour in Unity but has its own switch.
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;

        // The first slot; setting it leaves the renderer with that one material.
        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set => _materials = new[] { value };
        }

        // Copied in and out, so a changed array only counts once written back.
        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])value.Clone();
        }

        // The world box around the mesh's local box after the transform moves, turns and scales it;
        // without a mesh, an empty box at the transform's position.
        public Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Vector3 min = local.min, max = local.max;
                var world = new Bounds(transform.TransformPoint(min), Vector3.zero);
                for (int corner = 1; corner < 8; corner++)
                    world.Encapsulate(transform.TransformPoint(new Vector3(
                        (corner & 1) != 0 ? max.x : min.x,
                        (corner & 2) != 0 ? max.y : min.y,
                        (corner & 4) != 0 ? max.z : min.z)));
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
    }

    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
    }
}
