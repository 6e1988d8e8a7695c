// Stand-in for the game engine's mesh and GPU buffer types (the engine is not served here). The
// mesh keeps what is set on it and serves it back as the engine lays it out: one interleaved
// vertex stream (position, normal, tangent, colour, UVs; colour as UNorm8 x4, the rest Float32),
// one index buffer for every submesh, and per-vertex bone weights.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum VertexAttribute
    {
        Position, Normal, Tangent, Color,
        TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7,
        BlendWeight, BlendIndices
    }

    public enum VertexAttributeFormat
    {
        Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32
    }

    public enum IndexFormat
    {
        UInt16, UInt32
    }

    public struct SubMeshDescriptor
    {
        public int indexStart;
        public int indexCount;
        public int baseVertex;
        public MeshTopology topology;
    }
}

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp
    }

    public struct NativeArray<T> where T : struct
    {
        private readonly T[] items;
        internal NativeArray(T[] items) { this.items = items; }
        /// <summary>
        /// The allocator is ignored and nothing needs disposing, whereas a Unity NativeArray made
        /// this way holds native memory until Dispose is called.
        /// </summary>
        public NativeArray(T[] array, Allocator allocator) { items = (T[])array.Clone(); }
        public bool IsCreated { get { return items != null; } }
        public int Length { get { return items.Length; } }
        public T this[int index] { get { return items[index]; } }
    }
}

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5
    }

    public class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target
        {
            Vertex = 1, Index = 2, Structured = 16, Raw = 32
        }

        private byte[] data;

        internal GraphicsBuffer(int count, int stride, byte[] data)
        {
            this.count = count;
            this.stride = stride;
            this.data = data;
        }

        public int count { get; private set; }
        public int stride { get; private set; }

        public void GetData(Array target)
        {
            Buffer.BlockCopy(data, 0, target, 0, Math.Min(data.Length, Buffer.ByteLength(target)));
        }

        // A released buffer can no longer be read.
        public void Dispose() { data = null; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] vertices = new Vector3[0];
        private Vector3[] normals;
        private Vector4[] tangents;
        private Color32[] colors;
        private readonly Vector4[][] uvs = new Vector4[8][];
        private readonly int[] uvDimensions = new int[8];
        private BoneWeight1[][] influences = new BoneWeight1[0][];
        private Matrix4x4[] poses = new Matrix4x4[0];
        private readonly List<int[]> subIndices = new List<int[]>();
        private readonly List<MeshTopology> subTopologies = new List<MeshTopology>();

        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Setting this changes nothing in this stub. In Unity, adding Raw or Structured lets the
        /// mesh's vertex buffer be bound as such in compute shaders.
        /// </summary>
        public GraphicsBuffer.Target vertexBufferTarget { get; set; } = GraphicsBuffer.Target.Vertex;
        public int vertexCount { get { return vertices.Length; } }
        public int vertexBufferCount { get { return vertices.Length > 0 ? 1 : 0; } }

        public void SetVertices(Vector3[] inVertices) { vertices = (Vector3[])inVertices.Clone(); }
        public void SetNormals(Vector3[] inNormals) { normals = (Vector3[])inNormals.Clone(); }
        public void SetTangents(Vector4[] inTangents) { tangents = (Vector4[])inTangents.Clone(); }
        public Color32[] colors32 { set { colors = (Color32[])value.Clone(); } }

        public void SetUVs(int channel, Vector2[] uv) { SetUVs(channel, uv.Select(v => new Vector4(v.x, v.y, 0f, 0f)).ToArray(), 2); }
        public void SetUVs(int channel, Vector3[] uv) { SetUVs(channel, uv.Select(v => new Vector4(v.x, v.y, v.z, 0f)).ToArray(), 3); }
        public void SetUVs(int channel, Vector4[] uv) { SetUVs(channel, (Vector4[])uv.Clone(), 4); }

        private void SetUVs(int channel, Vector4[] uv, int dimension)
        {
            uvs[channel] = uv;
            uvDimensions[channel] = dimension;
        }

        // Each vertex's first four weights; padding with empty weights gives every vertex four
        // slots to copy.
        public BoneWeight[] boneWeights
        {
            get
            {
                return influences.Select(a => a.Concat(new BoneWeight1[4]).ToArray()).Select(p => new BoneWeight
                {
                    boneIndex0 = p[0].boneIndex, weight0 = p[0].weight, boneIndex1 = p[1].boneIndex, weight1 = p[1].weight,
                    boneIndex2 = p[2].boneIndex, weight2 = p[2].weight, boneIndex3 = p[3].boneIndex, weight3 = p[3].weight
                }).ToArray();
            }
            set { influences = value.Select(w => Slots(w).ToArray()).ToArray(); }
        }

        // Any number of weights a vertex, heaviest first.
        public void SetBoneWeights(NativeArray<byte> bonesPerVertex, NativeArray<BoneWeight1> all)
        {
            // No checks here. Unity rejects a bonesPerVertex length unlike the vertex count, or
            // counts whose sum is unlike the number of weights; this stub stores whatever it gets
            // and fails only when reading past the end.
            influences = new BoneWeight1[bonesPerVertex.Length][];
            for (int v = 0, at = 0; v < influences.Length; at += bonesPerVertex[v++])
                influences[v] = Enumerable.Range(at, bonesPerVertex[v]).Select(i => all[i]).ToArray();
        }

        public Matrix4x4[] bindposes { get { return (Matrix4x4[])poses.Clone(); } set { poses = (Matrix4x4[])value.Clone(); } }
        public int bindposeCount { get { return poses.Length; } }

        public int subMeshCount
        {
            get { return subIndices.Count; }
            set
            {
                while (subIndices.Count < value) { subIndices.Add(new int[0]); subTopologies.Add(MeshTopology.Triangles); }
                while (subIndices.Count > value) { subIndices.RemoveAt(value); subTopologies.RemoveAt(value); }
            }
        }

        /// <summary>
        /// Indices are stored without any check. Unity refuses indices that point past the vertex
        /// count, and when calculateBounds is true it also recomputes the bounds.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
        {
            subIndices[submesh] = (int[])indices.Clone();
            subTopologies[submesh] = topology;
        }

        // Bounds serve culling, which this stand-in has not; nothing reads them.
        public void RecalculateBounds() { }

        public bool HasVertexAttribute(VertexAttribute attr) { return GetVertexAttributeDimension(attr) > 0; }

        public int GetVertexAttributeDimension(VertexAttribute attr)
        {
            switch (attr)
            {
                case VertexAttribute.Position: return vertices.Length > 0 ? 3 : 0;
                case VertexAttribute.Normal: return normals != null ? 3 : 0;
                case VertexAttribute.Tangent: return tangents != null ? 4 : 0;
                case VertexAttribute.Color: return colors != null ? 4 : 0;
                // Weights never show up as vertex attributes here. In Unity, a mesh that has bone
                // weights reports BlendWeight and BlendIndices in a vertex stream of their own.
                // Here, weights are read only through boneWeights, GetBonesPerVertex and
                // GetAllBoneWeights.
                case VertexAttribute.BlendWeight: case VertexAttribute.BlendIndices: return 0;
                default: return uvs[attr - VertexAttribute.TexCoord0] != null ? uvDimensions[attr - VertexAttribute.TexCoord0] : 0;
            }
        }

        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr)
        {
            return attr == VertexAttribute.Color ? VertexAttributeFormat.UNorm8 : VertexAttributeFormat.Float32;
        }

        public int GetVertexAttributeStream(VertexAttribute attr) { return HasVertexAttribute(attr) ? 0 : -1; }

        private int Size(VertexAttribute attr)
        {
            return GetVertexAttributeDimension(attr) * (attr == VertexAttribute.Color ? 1 : 4);
        }

        // Attributes sit in enum order, each right after the one before it.
        public int GetVertexAttributeOffset(VertexAttribute attr)
        {
            if (!HasVertexAttribute(attr)) return -1;
            int offset = 0;
            for (VertexAttribute a = VertexAttribute.Position; a < attr; a++) offset += Size(a);
            return offset;
        }

        public int GetVertexBufferStride(int stream)
        {
            if (stream != 0) return 0;
            int stride = 0;
            for (VertexAttribute a = VertexAttribute.Position; a <= VertexAttribute.BlendIndices; a++) stride += Size(a);
            return stride;
        }

        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index != 0 || vertices.Length == 0) throw new ArgumentOutOfRangeException("index");
            int stride = GetVertexBufferStride(0);
            byte[] data = new byte[vertices.Length * stride];
            for (int i = 0; i < vertices.Length; i++)
            {
                int o = i * stride;
                o = Write(data, o, vertices[i].x, vertices[i].y, vertices[i].z);
                if (normals != null) o = Write(data, o, normals[i].x, normals[i].y, normals[i].z);
                if (tangents != null) o = Write(data, o, tangents[i].x, tangents[i].y, tangents[i].z, tangents[i].w);
                if (colors != null)
                {
                    data[o] = colors[i].r; data[o + 1] = colors[i].g; data[o + 2] = colors[i].b; data[o + 3] = colors[i].a;
                    o += 4;
                }
                for (int c = 0; c < 8; c++)
                {
                    if (uvs[c] == null) continue;
                    Vector4 uv = uvs[c][i];
                    o = Write(data, o, new[] { uv.x, uv.y, uv.z, uv.w }.Take(uvDimensions[c]).ToArray());
                }
            }
            return new GraphicsBuffer(vertices.Length, stride, data);
        }

        private static int Write(byte[] data, int offset, params float[] values)
        {
            foreach (float v in values)
            {
                BitConverter.TryWriteBytes(new Span<byte>(data, offset, 4), v);
                offset += 4;
            }
            return offset;
        }

        public GraphicsBuffer GetIndexBuffer()
        {
            int[] all = subIndices.SelectMany(s => s).ToArray();
            int size = indexFormat == IndexFormat.UInt16 ? 2 : 4;
            byte[] data = new byte[all.Length * size];
            for (int i = 0; i < all.Length; i++)
            {
                if (size == 2) BitConverter.TryWriteBytes(new Span<byte>(data, i * 2, 2), (ushort)all[i]);
                else BitConverter.TryWriteBytes(new Span<byte>(data, i * 4, 4), (uint)all[i]);
            }
            return new GraphicsBuffer(all.Length, size, data);
        }

        public SubMeshDescriptor GetSubMesh(int index)
        {
            SubMeshDescriptor d = new SubMeshDescriptor();
            d.indexStart = subIndices.Take(index).Sum(s => s.Length);
            d.indexCount = subIndices[index].Length;
            d.topology = subTopologies[index];
            return d;
        }

        // Each vertex's weights as set; boneWeights sets the non-zero slots.
        public NativeArray<byte> GetBonesPerVertex()
        {
            return new NativeArray<byte>(influences.Select(a => (byte)a.Length).ToArray());
        }

        public NativeArray<BoneWeight1> GetAllBoneWeights()
        {
            return new NativeArray<BoneWeight1>(influences.SelectMany(a => a).ToArray());
        }

        private static IEnumerable<BoneWeight1> Slots(BoneWeight w)
        {
            BoneWeight1[] slots =
            {
                new BoneWeight1 { boneIndex = w.boneIndex0, weight = w.weight0 },
                new BoneWeight1 { boneIndex = w.boneIndex1, weight = w.weight1 },
                new BoneWeight1 { boneIndex = w.boneIndex2, weight = w.weight2 },
                new BoneWeight1 { boneIndex = w.boneIndex3, weight = w.weight3 }
            };
            return slots.Where(s => s.weight > 0f);
        }
    }
}
