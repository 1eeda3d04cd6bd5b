// Stand-in for the Unity engine: mesh data (vertices, triangles, colours, bounds, combining and
// copies), kept in memory and never drawn.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] points = new Vector3[0];
        private Vector3[] normals = new Vector3[0];
        private Color[] tints = new Color[0];
        private readonly Dictionary<int, Vector2[]> uvs = new Dictionary<int, Vector2[]>();
        private List<int[]> submeshes = new List<int[]> { new int[0] };

        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public int vertexCount => points.Length;

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                while (submeshes.Count < value) submeshes.Add(new int[0]);
                if (submeshes.Count > value) submeshes.RemoveRange(value, submeshes.Count - value);
            }
        }

        // A copy, as in Unity.
        public Vector3[] vertices { get => (Vector3[])points.Clone(); set => points = (Vector3[])value.Clone(); }
        public int[] triangles
        {
            get => submeshes.SelectMany(indices => indices).ToArray();
            set
            {
                submeshes = new List<int[]> { (int[])value.Clone() };
                RecalculateBounds();
            }
        }
        public Vector2[] uv { get => uvs.TryGetValue(0, out Vector2[] channel) ? (Vector2[])channel.Clone() : new Vector2[0]; set => uvs[0] = (Vector2[])value.Clone(); }
        public Color32[] colors32 { get => tints.Select(c => (Color32)c).ToArray(); set => tints = value.Select(c => (Color)c).ToArray(); }

        public void Clear(bool keepVertexLayout)
        {
            points = new Vector3[0];
            normals = new Vector3[0];
            tints = new Color[0];
            uvs.Clear();
            submeshes = new List<int[]> { new int[0] };
        }

        public void SetVertices(List<Vector3> inVertices) => points = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetColors(List<Color> inColors) => tints = inColors.ToArray();
        public void SetColors(List<Color32> inColors) => tints = inColors.Select(c => (Color)c).ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => this.uvs[channel] = uvs.ToArray();
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds)
        {
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            submeshes[submesh] = triangles.ToArray();
            if (calculateBounds) RecalculateBounds();
        }

        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }

        public void RecalculateBounds()
        {
            if (points.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var box = new Bounds(points[0], Vector3.zero);
            foreach (Vector3 point in points) box.Encapsulate(point);
            bounds = box;
        }

        // Each vertex takes the sum of the normals of the faces that use it.
        public void RecalculateNormals()
        {
            var sums = new Vector3[points.Length];
            foreach (int[] indices in submeshes)
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    Vector3 a = points[indices[i]], b = points[indices[i + 1]], c = points[indices[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    for (int k = 0; k < 3; k++) sums[indices[i + k]] += face;
                }
            normals = sums.Select(n => n.normalized).ToArray();
        }

        // Merges every instance, moved by its matrix, into one submesh.
        public void CombineMeshes(CombineInstance[] combine)
        {
            var merged = new List<Vector3>();
            var mergedNormals = new List<Vector3>();
            var mergedTints = new List<Color>();
            var mergedUv = new List<Vector2>();
            var indices = new List<int>();
            foreach (CombineInstance part in combine)
            {
                Mesh source = part.mesh;
                int offset = merged.Count;
                merged.AddRange(source.points.Select(p => part.transform.MultiplyPoint3x4(p)));
                if (source.normals.Length == source.points.Length)
                    mergedNormals.AddRange(source.normals.Select(n => part.transform.MultiplyVector(n).normalized));
                if (source.tints.Length == source.points.Length) mergedTints.AddRange(source.tints);
                if (source.uvs.TryGetValue(0, out Vector2[] channel) && channel.Length == source.points.Length) mergedUv.AddRange(channel);
                indices.AddRange(source.submeshes.SelectMany(s => s).Select(i => i + offset));
            }
            Clear(false);
            points = merged.ToArray();
            if (mergedNormals.Count == points.Length) normals = mergedNormals.ToArray();
            if (mergedTints.Count == points.Length) tints = mergedTints.ToArray();
            if (mergedUv.Count == points.Length) uvs[0] = mergedUv.ToArray();
            submeshes[0] = indices.ToArray();
            RecalculateBounds();
        }

        internal override Object Copy()
        {
            var copy = new Mesh
            {
                name = name + "(Clone)",
                points = (Vector3[])points.Clone(),
                normals = (Vector3[])normals.Clone(),
                tints = (Color[])tints.Clone(),
                submeshes = submeshes.Select(s => (int[])s.Clone()).ToList(),
                bounds = bounds,
                indexFormat = indexFormat,
            };
            foreach (var channel in uvs) copy.uvs[channel.Key] = (Vector2[])channel.Value.Clone();
            return copy;
        }

        // The built-in cube: 24 vertices, four a face, 1 unit wide and centred.
        internal static Mesh Cube()
        {
            var mesh = new Mesh { name = "Cube" };
            var corners = new List<Vector3>();
            var faceNormals = new List<Vector3>();
            var indices = new List<int>();
            Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (Vector3 n in axes)
            {
                Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 v = Vector3.Cross(n, u);
                int start = corners.Count;
                corners.Add((n - u - v) * 0.5f); corners.Add((n + u - v) * 0.5f);
                corners.Add((n + u + v) * 0.5f); corners.Add((n - u + v) * 0.5f);
                faceNormals.AddRange(Enumerable.Repeat(n, 4));
                indices.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            mesh.SetVertices(corners);
            mesh.SetNormals(faceNormals);
            mesh.SetTriangles(indices, 0);
            return mesh;
        }
    }
}
