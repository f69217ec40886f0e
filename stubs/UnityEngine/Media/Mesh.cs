// Stand-in for UnityEngine.Mesh, MeshFilter, Renderer and MeshRenderer: no drawing; a mesh holds
// vertices, uvs and triangles per submesh, a renderer holds its materials and settings.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Mesh : Object
    {
        private Vector3[] vertexData = new Vector3[0];
        private Vector2[] uvData = new Vector2[0];
        private readonly List<int[]> submeshes = new List<int[]> { new int[0] };

        // Unreadable meshes answer empty arrays, as Unity does (with its error). The bundle stand-in
        // sets this.
        public bool isReadable { get; internal set; } = true;

        public Vector3[] vertices
        {
            get => isReadable ? (Vector3[])vertexData.Clone() : new Vector3[0];
            set => vertexData = value == null ? new Vector3[0] : (Vector3[])value.Clone();
        }

        public Vector2[] uv
        {
            get => isReadable ? (Vector2[])uvData.Clone() : new Vector2[0];
            set => uvData = value == null ? new Vector2[0] : (Vector2[])value.Clone();
        }

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                while (submeshes.Count > value) submeshes.RemoveAt(submeshes.Count - 1);
                while (submeshes.Count < value) submeshes.Add(new int[0]);
            }
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            // A bad submesh index, an index count that is not a multiple of three or an index past
            // the vertex count throws here; Unity logs the error and leaves the triangles
            // unchanged.
            if (submesh < 0 || submesh >= submeshes.Count)
                throw new IndexOutOfRangeException($"Failed setting triangles. Submesh index {submesh} is out of bounds (subMeshCount {submeshes.Count}).");
            if (triangles == null || triangles.Length % 3 != 0)
                throw new ArgumentException("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
            foreach (int i in triangles)
                if (i < 0 || i >= vertexData.Length) throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            submeshes[submesh] = (int[])triangles.Clone();
        }

        public int[] GetTriangles(int submesh)
        {
            // A bad submesh index throws here; Unity logs the error and returns an empty array.
            if (submesh < 0 || submesh >= submeshes.Count)
                throw new IndexOutOfRangeException($"Failed getting triangles. Submesh index {submesh} is out of bounds.");
            return isReadable ? (int[])submeshes[submesh].Clone() : new int[0];
        }
    }

    public partial class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set { m_Mesh = value; }
        }
    }

    public partial class Renderer : Component
    {
        [SerializeField] private Material[] m_Materials = new Material[0];
        [SerializeField] private UnityEngine.Rendering.ShadowCastingMode m_CastShadows = UnityEngine.Rendering.ShadowCastingMode.On;

        public UnityEngine.Rendering.ShadowCastingMode shadowCastingMode { get => m_CastShadows; set => m_CastShadows = value; }

        // Getter hands back a copy of the array and the setter stores a copy, as Unity does.
        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }
    }

    public partial class MeshRenderer : Renderer { }
}
