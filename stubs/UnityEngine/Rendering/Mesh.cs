/* Stand-in for Unity's Mesh and MeshFilter: the vertex data and bounds the plug-in writes, kept so
   they can be read back. Arrays are copied in and out, as Unity does. */

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private Color32[] _colors32 = new Color32[0];
        private int[] _triangles = new int[0];

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set => _vertices = (Vector3[])value.Clone();
        }

        public Vector2[] uv
        {
            get => (Vector2[])_uv.Clone();
            set => _uv = (Vector2[])value.Clone();
        }

        public Color32[] colors32
        {
            get => (Color32[])_colors32.Clone();
            set => _colors32 = (Color32[])value.Clone();
        }

        // Setting triangles recalculates the bounds, as in Unity; setting vertices does not.
        public int[] triangles
        {
            get => (int[])_triangles.Clone();
            set
            {
                _triangles = (int[])value.Clone();
                RecalculateBounds();
            }
        }

        public Bounds bounds { get; set; }

        // Only a hint to the GPU upload in Unity.
        public void MarkDynamic()
        {
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            var box = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 vertex in _vertices) box.Encapsulate(vertex);
            bounds = box;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
