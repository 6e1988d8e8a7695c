/*
 * Rebuilds a skinned mesh so that two new bones, parented to the spine2Index bone, take over part
 * of the chest vertices' skin weights. TryBuild checks the renderer's bones and bindposes, decodes
 * vertex and index data straight from the mesh's GPU buffers through ReadGeometry, and reads
 * per-vertex weights through ReadBoneWeights. It then derives a chest frame from the bind
 * positions of spine and shoulder bones and uses an ellipsoidal falloff to move part of each
 * vertex's spine2Index weight onto the new bones. BuildMesh writes a new Mesh from the decoded
 * attributes, the edited weights and two appended bindposes, and TryBuild assigns that mesh and
 * the extended bone array to the renderer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Collections;

namespace UKMindflayerJiggle
{
    // Adds two chest bones to the Mindflayer body mesh and moves the chest vertices' weights onto them.
    public static class JiggleMesh
    {
        /// <summary>
        /// The source mesh is not edited; the renderer is given a new mesh and bone array. Every
        /// false return leaves left and right null and puts the reason in error.
        /// </summary>
        public static bool TryBuild(SkinnedMeshRenderer smr, int spine1Index, int spine2Index, int shoulderLIndex, int shoulderRIndex, out JiggleBone left, out JiggleBone right, out Mesh newMesh, out Transform[] newBones, out string error)
        {
            // All out parameters must be assigned before the early returns below.
            left = null; right = null; newMesh = null; newBones = null; error = null;
            Mesh src = smr.sharedMesh;
            Transform[] oldBones = smr.bones;
            if (src == null) { error = "sharedMesh is null"; return false; }
            if (oldBones == null || oldBones.Length < 4) { error = "bone array is too small"; return false; }
            if (spine2Index < 0 || spine2Index >= oldBones.Length) { error = "bad spine.002 index"; return false; }
            if (shoulderLIndex < 0 || shoulderRIndex < 0) { error = "shoulder bones not found"; return false; }

            Matrix4x4[] bindposes;
            try { bindposes = src.bindposes; }
            catch (Exception e) { error = "bindposes not readable: " + e.Message; return false; }
            // Bindposes and bones must pair by index, because the two new entries are appended to
            // both arrays at the same positions.
            if (bindposes == null || bindposes.Length != oldBones.Length)
            {
                // A null bindpose array is reported as count -1.
                error = string.Format("bindpose count {0} != bone count {1}", bindposes == null ? -1 : bindposes.Length, oldBones.Length);
                return false;
            }

            Geometry geo; string gerr;
            if (!ReadGeometry(src, out geo, out gerr)) { error = gerr; return false; }
            BoneWeight[] weights; string werr;
            if (!ReadBoneWeights(src, geo.vertexCount, out weights, out werr)) { error = werr; return false; }

            // --- Pivot geometry ---------------------------------------------------
            Vector3 chestBottom = BindPosition(bindposes[spine1Index]);
            Vector3 spine002Pos = BindPosition(bindposes[spine2Index]);
            Vector3 shLPos = BindPosition(bindposes[shoulderLIndex]);
            Vector3 shRPos = BindPosition(bindposes[shoulderRIndex]);
            Vector3 shoulderCenter = (shLPos + shRPos) * 0.5f;
            // Up runs from the spine1Index bind position to the shoulder midpoint, with mesh-space
            // Vector3.up as the fallback when the two coincide.
            Vector3 up = shoulderCenter - chestBottom;
            if (up.sqrMagnitude < 1e-6f) up = Vector3.up;
            up.Normalize();
            Vector3 across = shRPos - shLPos;
            if (across.sqrMagnitude < 1e-6f) { error = "shoulder bones overlap"; return false; }
            across.Normalize();
            // Up and across are unit length, so this cross product is zero only when they are
            // parallel, which the next check rejects.
            Vector3 fwd = -Vector3.Cross(up, across);
            if (fwd.sqrMagnitude < 1e-6f) { error = "invalid chest basis"; return false; }
            fwd.Normalize();

            // Distance from spine.002 to the shoulder center, with a fallback when implausible.
            float unit = Vector3.Distance(spine002Pos, shoulderCenter);
            // Worked example with unit 0.3: basePos sits 0.15 along up and 0.114 along fwd from
            // spine.002, radii are (0.18, 0.102, 0.126) and each centre is offset 0.054 along
            // across. Radii apply along the mesh's own x, y and z axes in Falloff, not along up,
            // across and fwd.
            if (unit < 0.01f || unit > 10f) unit = 0.32f;

            // Falloff centres sit on the front of the chest, one per side.
            Vector3 basePos = spine002Pos + up * (0.50f * unit) + fwd * (0.38f * unit);
            Vector3 radii = new Vector3(0.60f * unit, 0.34f * unit, 0.42f * unit);
            float side = 0.18f * unit;
            Vector3 posL = basePos - across * side;
            Vector3 posR = basePos + across * side;

            Matrix4x4 bind002 = bindposes[spine2Index];
            // Each bone sits at its falloff centre pulled back by the same forward offset, so 0.5
            // unit up and 0.18 unit to one side of spine.002. The bindpose maps that mesh-space
            // point into spine.002's local space, which becomes the bone's localPosition below.
            Vector3 bindLpos = bind002.MultiplyPoint3x4(posL - fwd * (0.38f * unit));
            Vector3 bindRpos = bind002.MultiplyPoint3x4(posR - fwd * (0.38f * unit));

            int boneCount = oldBones.Length;
            // The new bones are appended after the existing ones, so every bone index already
            // stored in the weights stays valid.
            int idxL = oldBones.Length;
            int idxR = oldBones.Length + 1;

            int affectedL = 0, affectedR = 0;
            for (int i = 0; i < geo.vertexCount; i++)
            {
                Vector3 v = geo.vertices[i];
                float mL = Falloff(v, posL, radii);
                float mR = Falloff(v, posR, radii);
                // L takes its share first, and R then takes from what is left. For a vertex
                // weighted only to spine.002 with mL = mR = 0.5, the result is L 0.5, R 0.25 and
                // spine.002 0.25.
                if (mL > 0.0001f && MoveWeight(ref weights[i], spine2Index, idxL, mL)) affectedL++;
                if (mR > 0.0001f && MoveWeight(ref weights[i], spine2Index, idxR, mR)) affectedR++;
            }
            // Counts are per side, so one side matching no vertices still passes.
            if (affectedL + affectedR == 0) { error = "chest region matched no vertices"; return false; }

            // The GameObjects are created before the try block so that the catch can destroy them.
            Transform parent = oldBones[spine2Index];
            GameObject bL = new GameObject("UK_Mindflayer_Chest_L");
            GameObject bR = new GameObject("UK_Mindflayer_Chest_R");
            try
            {
                // worldPositionStays is false, so the values set next are relative to spine.002.
                bL.transform.SetParent(parent, false);
                bL.transform.localPosition = bindLpos;
                // Identity rotation and unit scale are what the bindposes on 102 and 103 assume;
                // changing either would also require changing those matrices.
                bL.transform.localRotation = Quaternion.identity;
                bL.transform.localScale = Vector3.one;
                bR.transform.SetParent(parent, false);
                bR.transform.localPosition = bindRpos;
                bR.transform.localRotation = Quaternion.identity;
                bR.transform.localScale = Vector3.one;

                Matrix4x4[] newBindposes = new Matrix4x4[boneCount + 2];
                Array.Copy(bindposes, newBindposes, boneCount);
                // At bind time the bone's mesh-to-world transform is the inverse of bind002
                // followed by a translation of bindLpos, and its inverse is this product.
                newBindposes[idxL] = Matrix4x4.Translate(-bindLpos) * bind002;
                newBindposes[idxR] = Matrix4x4.Translate(-bindRpos) * bind002;

                newMesh = BuildMesh(src, geo, weights, newBindposes);
                if (newMesh == null) { error = "mesh reconstruction failed"; return false; }

                newBones = new Transform[boneCount + 2];
                Array.Copy(oldBones, newBones, boneCount);
                newBones[idxL] = bL.transform;
                newBones[idxR] = bR.transform;

                // The renderer receives the larger bindpose array and the larger bone array
                // together, so bindpose count and bone count match again after both assignments.
                smr.sharedMesh = newMesh;
                smr.bones = newBones;
                // Reads the assignment back from the renderer to log what it now holds.
                JigglePlugin.Log(string.Format("assign check: shared={0} bind={1} bones={2} lastBone={3}",
                    smr.sharedMesh != null ? smr.sharedMesh.name : "null", smr.sharedMesh != null ? smr.sharedMesh.bindposeCount : -1,
                    smr.bones != null ? smr.bones.Length : -1, (smr.bones != null && smr.bones.Length > 0) ? smr.bones[smr.bones.Length - 1].name : "null"));

                // MultiplyVector ignores translation, so the mesh-space chest axes become
                // spine.002-local directions; normalizing removes any scale in the bindpose. Side
                // is -1 for the left bone and +1 for the right bone, and both bones share the same
                // axes.
                left = new JiggleBone { bone = bL.transform, side = -1f, forwardLocal = bind002.MultiplyVector(fwd).normalized, upLocal = bind002.MultiplyVector(up).normalized, rightLocal = bind002.MultiplyVector(across).normalized };
                right = new JiggleBone { bone = bR.transform, side = 1f, forwardLocal = left.forwardLocal, upLocal = left.upLocal, rightLocal = left.rightLocal };

                JigglePlugin.Log(string.Format("Mindflayer rig built: {0} verts, chest verts L={1} R={2}, unit={3:F3}",
                    geo.vertexCount, affectedL, affectedR, unit));
                return true;
            }
            catch (Exception e)
            {
                error = "rig build exception: " + e;
                // Destroys the objects this method created, so a failed build does not leave new
                // bones or a new mesh behind.
                if (newMesh != null) UnityEngine.Object.Destroy(newMesh);
                newMesh = null;
                UnityEngine.Object.Destroy(bL);
                UnityEngine.Object.Destroy(bR);
                left = null; right = null;
                return false;
            }
        }

        // ---- geometry readers --------------------------------------------------

        class UVChannel
        {
            /// <summary>
            /// Index of the texture coordinate set, from 0 to 7, which BuildMesh passes to SetUVs.
            /// </summary>
            public int channel;
            public int dimension;
            /// <summary>
            /// Only one of uv2, uv3 and uv4 is filled, chosen by dimension: at most 2, exactly 3,
            /// or more.
            /// </summary>
            public Vector2[] uv2;
            public Vector3[] uv3;
            public Vector4[] uv4;
        }

        /// <summary>
        /// Holds the decoded vertex attributes and per-submesh indices that pass from ReadGeometry
        /// to BuildMesh.
        /// </summary>
        class Geometry
        {
            public int vertexCount;
            public Vector3[] vertices;
            public Vector3[] normals;
            public Vector4[] tangents;
            public Color32[] colors;
            public List<UVChannel> uvs = new List<UVChannel>();
            /// <summary>
            /// Indices already include each submesh's baseVertex, so they address the whole vertex
            /// array.
            /// </summary>
            public int[][] indices;
            public MeshTopology[] topology;
        }

        /// <summary>
        /// Copies each vertex buffer stream to a byte array, then decodes each attribute from its
        /// stream, byte offset and format. The method fails on any attribute the mesh declares but
        /// that cannot be decoded.
        /// </summary>
        static bool ReadGeometry(Mesh src, out Geometry g, out string error)
        {
            g = new Geometry(); error = null;
            try
            {
                int vc = src.vertexCount;
                if (vc <= 0) { error = "mesh has no vertices"; return false; }

                // At least one stream is read even if the mesh reports zero vertex buffers.
                int streams = Mathf.Max(1, src.vertexBufferCount);
                int[] strides = new int[streams];
                byte[][] raw = new byte[streams][];
                // Adds the Raw target flag before fetching the buffers; a failure here is ignored
                // and the reads below go ahead anyway.
                try { src.vertexBufferTarget |= GraphicsBuffer.Target.Raw; } catch (Exception) { }
                for (int s = 0; s < streams; s++)
                {
                    strides[s] = src.GetVertexBufferStride(s);
                    // A stream without a stride or buffer is left null, so any attribute stored in
                    // it decodes as null.
                    if (strides[s] <= 0) { raw[s] = null; continue; }
                    try
                    {
                        using GraphicsBuffer vb = src.GetVertexBuffer(s);
                        if (vb == null) { raw[s] = null; continue; }
                        // The byte count is element count times element stride.
                        byte[] buf = new byte[vb.count * vb.stride];
                        vb.GetData(buf);
                        raw[s] = buf;
                    }
                    catch (Exception) { raw[s] = null; }
                }

                g.vertexCount = vc;
                g.vertices = ReadVec3(src, raw, strides, VertexAttribute.Position, vc);
                // Position is the only attribute the mesh must have; the others are checked only
                // when the mesh declares them.
                if (g.vertices == null) { error = "no position channel"; return false; }
                g.normals = ReadVec3(src, raw, strides, VertexAttribute.Normal, vc);
                g.tangents = ReadVec4(src, raw, strides, VertexAttribute.Tangent, vc);
                g.colors = ReadColors(src, raw, strides, vc);
                // A declared attribute that decoded to null fails the build instead of being
                // dropped from the new mesh.
                if (src.HasVertexAttribute(VertexAttribute.Normal) && g.normals == null) { error = "normal stream not readable"; return false; }
                if (src.HasVertexAttribute(VertexAttribute.Tangent) && g.tangents == null) { error = "tangent stream not readable"; return false; }
                if (src.HasVertexAttribute(VertexAttribute.Color) && g.colors == null) { error = "color stream not readable"; return false; }

                // The TexCoord0 to TexCoord7 enum values are consecutive, so adding i steps
                // through the eight channels.
                for (int i = 0; i < 8; i++)
                {
                    VertexAttribute a = VertexAttribute.TexCoord0 + i;
                    if (!src.HasVertexAttribute(a)) continue;
                    UVChannel ch = new UVChannel();
                    ch.channel = i;
                    ch.dimension = src.GetVertexAttributeDimension(a);
                    // Read as four components, with any missing ones set to 0, and then cut down
                    // to the channel's dimension.
                    Vector4[] uv = ReadVec4(src, raw, strides, a, vc);
                    if (uv == null) { error = "UV stream not readable (channel " + i + ")"; return false; }
                    if (ch.dimension <= 2)
                    {
                        ch.uv2 = new Vector2[vc];
                        for (int k = 0; k < vc; k++) ch.uv2[k] = new Vector2(uv[k].x, uv[k].y);
                    }
                    else if (ch.dimension == 3)
                    {
                        ch.uv3 = new Vector3[vc];
                        for (int k = 0; k < vc; k++) ch.uv3[k] = new Vector3(uv[k].x, uv[k].y, uv[k].z);
                    }
                    else ch.uv4 = uv;
                    g.uvs.Add(ch);
                }

                using GraphicsBuffer ib = src.GetIndexBuffer();
                // The index buffer is read as raw bytes, and each submesh's range is decoded from
                // them.
                if (ib == null) { error = "index buffer is null"; return false; }
                byte[] ibRaw = new byte[ib.count * ib.stride];
                ib.GetData(ibRaw);
                int subMeshCount = src.subMeshCount;
                g.indices = new int[subMeshCount][];
                g.topology = new MeshTopology[subMeshCount];
                for (int s = 0; s < subMeshCount; s++)
                {
                    SubMeshDescriptor d = src.GetSubMesh(s);
                    int n = d.indexCount;
                    int[] idx = new int[n];
                    for (int i = 0; i < n; i++)
                    {
                        int v;
                        // IndexFormat decides whether each index takes 2 or 4 bytes, and
                        // indexStart counts indices, not bytes.
                        if (src.indexFormat == IndexFormat.UInt16) v = BitConverter.ToUInt16(ibRaw, (d.indexStart + i) * 2);
                        else v = BitConverter.ToInt32(ibRaw, (d.indexStart + i) * 4);
                        // Example: with baseVertex 100, a stored index of 5 becomes 105.
                        idx[i] = v + d.baseVertex;
                    }
                    g.indices[s] = idx;
                    g.topology[s] = d.topology;
                }
                return true;
            }
            catch (Exception e) { error = "geometry read failed: " + e.Message; return false; }
        }

        /// <summary>
        /// Reads three components of ComponentSize bytes each. Example: stride 32, offset 12,
        /// vertex 2 starts at byte 76. The method returns null when the attribute is missing or its
        /// stream was not read.
        /// </summary>
        static Vector3[] ReadVec3(Mesh src, byte[][] streams, int[] strides, VertexAttribute attr, int vc)
        {
            if (!src.HasVertexAttribute(attr)) return null;
            int stream = src.GetVertexAttributeStream(attr);
            int offset = src.GetVertexAttributeOffset(attr);
            VertexAttributeFormat fmt = src.GetVertexAttributeFormat(attr);
            if (stream < 0 || stream >= streams.Length || streams[stream] == null) return null;
            byte[] data = streams[stream];
            int stride = strides[stream];
            Vector3[] res = new Vector3[vc];
            int comp = ComponentSize(fmt);
            for (int i = 0; i < vc; i++)
            {
                int o = i * stride + offset;
                res[i] = new Vector3(ReadFloat(fmt, data, o), ReadFloat(fmt, data, o + comp), ReadFloat(fmt, data, o + comp * 2));
            }
            return res;
        }

        static Vector4[] ReadVec4(Mesh src, byte[][] streams, int[] strides, VertexAttribute attr, int vc)
        {
            if (!src.HasVertexAttribute(attr)) return null;
            int stream = src.GetVertexAttributeStream(attr);
            int offset = src.GetVertexAttributeOffset(attr);
            VertexAttributeFormat fmt = src.GetVertexAttributeFormat(attr);
            if (stream < 0 || stream >= streams.Length || streams[stream] == null) return null;
            byte[] data = streams[stream];
            int stride = strides[stream];
            Vector4[] res = new Vector4[vc];
            int comp = ComponentSize(fmt);
            // Only the attribute's own components are read; a 2D UV at the end of the stride
            // would otherwise run past the buffer on the last vertex.
            int dim = src.GetVertexAttributeDimension(attr);
            for (int i = 0; i < vc; i++)
            {
                int o = i * stride + offset;
                // Components beyond the attribute's dimension become 0.
                res[i] = new Vector4(ReadFloat(fmt, data, o), dim > 1 ? ReadFloat(fmt, data, o + comp) : 0f, dim > 2 ? ReadFloat(fmt, data, o + comp * 2) : 0f, dim > 3 ? ReadFloat(fmt, data, o + comp * 3) : 0f);
            }
            return res;
        }

        /// <summary>
        /// Returns colours as bytes whatever the stored format.
        /// </summary>
        static Color32[] ReadColors(Mesh src, byte[][] streams, int[] strides, int vc)
        {
            if (!src.HasVertexAttribute(VertexAttribute.Color)) return null;
            int stream = src.GetVertexAttributeStream(VertexAttribute.Color);
            int offset = src.GetVertexAttributeOffset(VertexAttribute.Color);
            VertexAttributeFormat fmt = src.GetVertexAttributeFormat(VertexAttribute.Color);
            if (stream < 0 || stream >= streams.Length || streams[stream] == null) return null;
            byte[] data = streams[stream];
            int stride = strides[stream];
            Color32[] res = new Color32[vc];
            for (int i = 0; i < vc; i++)
            {
                int o = i * stride + offset;
                // UNorm8 colours are copied as their four raw bytes; other formats are decoded to
                // floats and converted by ToByte.
                if (fmt == VertexAttributeFormat.UNorm8) res[i] = new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]);
                else
                {
                    res[i] = new Color32(
                        ToByte(ReadFloat(fmt, data, o)), ToByte(ReadFloat(fmt, data, o + ComponentSize(fmt))),
                        ToByte(ReadFloat(fmt, data, o + ComponentSize(fmt) * 2)), ToByte(ReadFloat(fmt, data, o + ComponentSize(fmt) * 3)));
                }
            }
            return res;
        }

        /// <summary>
        /// Byte size of one component. Every format not listed here, including all 8-bit formats,
        /// counts as 1.
        /// </summary>
        static int ComponentSize(VertexAttributeFormat fmt)
        {
            switch (fmt)
            {
                case VertexAttributeFormat.Float32: case VertexAttributeFormat.UInt32: case VertexAttributeFormat.SInt32: return 4;
                case VertexAttributeFormat.Float16: case VertexAttributeFormat.UNorm16: case VertexAttributeFormat.SNorm16: case VertexAttributeFormat.UInt16: case VertexAttributeFormat.SInt16: return 2;
                default: return 1;
            }
        }

        /// <summary>
        /// Normalized formats are divided by their maximum, so UNorm16 65535 gives 1 and SNorm8
        /// -127 gives -1. Integer formats keep their raw value, and any format not listed gives 0.
        /// </summary>
        static float ReadFloat(VertexAttributeFormat fmt, byte[] data, int offset)
        {
            switch (fmt)
            {
                case VertexAttributeFormat.Float32: return BitConverter.ToSingle(data, offset);
                case VertexAttributeFormat.Float16: return HalfToFloat(BitConverter.ToUInt16(data, offset));
                case VertexAttributeFormat.UNorm8: return data[offset] / 255f;
                case VertexAttributeFormat.SNorm8: return ((sbyte)data[offset]) / 127f;
                case VertexAttributeFormat.UNorm16: return BitConverter.ToUInt16(data, offset) / 65535f;
                case VertexAttributeFormat.SNorm16: return BitConverter.ToInt16(data, offset) / 32767f;
                case VertexAttributeFormat.UInt8: return data[offset];
                case VertexAttributeFormat.SInt8: return (sbyte)data[offset];
                case VertexAttributeFormat.UInt16: return BitConverter.ToUInt16(data, offset);
                case VertexAttributeFormat.SInt16: return BitConverter.ToInt16(data, offset);
                case VertexAttributeFormat.UInt32: return BitConverter.ToUInt32(data, offset);
                case VertexAttributeFormat.SInt32: return BitConverter.ToInt32(data, offset);
                default: return 0f;
            }
        }

        static byte ToByte(float v)
        {
            // Clamps to 0..1 and rounds, so 0.25 gives 64 and values above 1 give 255.
            return (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);
        }

        /// <summary>
        /// Decodes IEEE 754 half precision: 1 sign bit, 5 exponent bits with bias 15, and 10
        /// mantissa bits. Example: 0x3C00 has exponent 15 and mantissa 0, giving 1.0.
        /// </summary>
        static float HalfToFloat(ushort h)
        {
            int sign = (h >> 15) & 1;
            int exp = (h >> 10) & 0x1F;
            int mant = h & 0x3FF;
            float value;
            if (exp == 0)
            {
                // Exponent 0 marks zero or a subnormal, which has no implicit leading 1.
                if (mant == 0) value = 0f;
                else value = (mant / 1024f) * Mathf.Pow(2f, -14f);
            }
            else if (exp == 31)
            {
                // Exponent 31 marks infinity when the mantissa is 0 and NaN otherwise.
                if (mant == 0) return sign == 1 ? float.NegativeInfinity : float.PositiveInfinity;
                return float.NaN;
            }
            else value = (1f + mant / 1024f) * Mathf.Pow(2f, exp - 15);
            return sign == 1 ? -value : value;
        }

        /// <summary>
        /// Returns one BoneWeight per vertex. Any failure, including an exception, returns false
        /// and puts the reason in error.
        /// </summary>
        static bool ReadBoneWeights(Mesh src, int vertexCount, out BoneWeight[] weights, out string error)
        {
            weights = null; error = null;
            try
            {
                // Weights come as one flat list, with a per-vertex count saying how many belong to
                // each vertex in order. Only the first four are kept, because BoneWeight holds
                // four; the cursor still passes over the rest.
                NativeArray<byte> counts = src.GetBonesPerVertex();
                NativeArray<BoneWeight1> flat = src.GetAllBoneWeights();
                if (!counts.IsCreated || counts.Length == 0) { error = "mesh exposes no per-vertex bone counts"; return false; }
                if (!flat.IsCreated || flat.Length == 0) { error = "mesh exposes no bone weights"; return false; }
                BoneWeight[] res = new BoneWeight[vertexCount];
                int cursor = 0;
                for (int v = 0; v < vertexCount; v++)
                {
                    int n = counts[v];
                    if (n > 4) n = 4;
                    BoneWeight bw = new BoneWeight();
                    for (int k = 0; k < n; k++)
                    {
                        // If the flat list runs out early, the remaining slots stay empty.
                        if (cursor >= flat.Length) break;
                        BoneWeight1 w1 = flat[cursor++];
                        switch (k)
                        {
                            case 0: bw.boneIndex0 = w1.boneIndex; bw.weight0 = w1.weight; break;
                            case 1: bw.boneIndex1 = w1.boneIndex; bw.weight1 = w1.weight; break;
                            case 2: bw.boneIndex2 = w1.boneIndex; bw.weight2 = w1.weight; break;
                            case 3: bw.boneIndex3 = w1.boneIndex; bw.weight3 = w1.weight; break;
                        }
                    }
                    cursor += counts[v] - n;
                    // Renormalizing after dropping entries makes the four kept weights sum to 1. A
                    // vertex with no weight gets weight0 = 1 on whatever bone index its first slot
                    // holds.
                    Normalize(ref bw);
                    res[v] = bw;
                }
                weights = res;
                return true;
            }
            catch (Exception e) { error = "bone weight read failed: " + e.Message; return false; }
        }

        /// <summary>
        /// Builds a new mesh from the decoded geometry, the edited weights and the extended
        /// bindposes.
        /// </summary>
        static Mesh BuildMesh(Mesh src, Geometry g, BoneWeight[] weights, Matrix4x4[] bindposes)
        {
            Mesh m = new Mesh();
            m.name = src.name + "_UKJiggle";
            // The index format must be set before the indices, so that 32-bit indices fit.
            m.indexFormat = src.indexFormat;
            m.SetVertices(g.vertices);
            if (g.normals != null) m.SetNormals(g.normals);
            if (g.tangents != null) m.SetTangents(g.tangents);
            if (g.colors != null) m.colors32 = g.colors;
            for (int i = 0; i < g.uvs.Count; i++)
            {
                UVChannel ch = g.uvs[i];
                if (ch.uv2 != null) m.SetUVs(ch.channel, ch.uv2);
                else if (ch.uv3 != null) m.SetUVs(ch.channel, ch.uv3);
                else if (ch.uv4 != null) m.SetUVs(ch.channel, ch.uv4);
            }
            m.boneWeights = weights;
            m.bindposes = bindposes;
            m.subMeshCount = g.indices.Length;
            for (int s = 0; s < g.indices.Length; s++)
                m.SetIndices(g.indices[s], g.topology[s], s, false);
            m.RecalculateBounds();
            return m;
        }

        // ---- falloff / weighting helpers ---------------------------------------

        static Vector3 BindPosition(Matrix4x4 bindpose)
        {
            // The inverse bindpose maps the bone's origin back into mesh space, giving the bone's
            // bind position.
            return bindpose.inverse.MultiplyPoint3x4(Vector3.zero);
        }

        static float SmoothStep(float a, float b, float x)
        {
            // Clamps t to 0..1 and applies the cubic 3t² - 2t³, so the result eases from 0 at a to
            // 1 at b.
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Scales the offset by the radii to get an ellipsoidal distance d. The result is 1 for d
        /// up to 0.55 and 0 from d = 1.05. Example: d = 0.8 gives t = 0.5, a smoothstep of 0.5, and
        /// a falloff of 0.5.
        /// </summary>
        static float Falloff(Vector3 v, Vector3 center, Vector3 radii)
        {
            float dx = (v.x - center.x) / radii.x;
            float dy = (v.y - center.y) / radii.y;
            float dz = (v.z - center.z) / radii.z;
            float d = Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
            return 1f - SmoothStep(0.55f, 1.05f, d);
        }

        static float GetWeight(ref BoneWeight b, int bone)
        {
            // Returns the weight in the first slot holding the bone, or 0 if no slot holds it.
            if (b.boneIndex0 == bone) return b.weight0;
            if (b.boneIndex1 == bone) return b.weight1;
            if (b.boneIndex2 == bone) return b.weight2;
            if (b.boneIndex3 == bone) return b.weight3;
            return 0f;
        }

        static void SetWeight(ref BoneWeight b, int bone, float w)
        {
            // Does nothing when no slot holds the bone. MoveWeight only calls this after GetWeight
            // found a weight on the bone.
            if (b.boneIndex0 == bone) { b.weight0 = w; return; }
            if (b.boneIndex1 == bone) { b.weight1 = w; return; }
            if (b.boneIndex2 == bone) { b.weight2 = w; return; }
            if (b.boneIndex3 == bone) { b.weight3 = w; return; }
        }

        // Adds weight to bone: to the slot already holding it, else to an empty slot,
        // else it replaces the smallest slot.
        static bool AddWeight(ref BoneWeight b, int bone, float w)
        {
            if (b.boneIndex0 == bone) { b.weight0 += w; return true; }
            if (b.boneIndex1 == bone) { b.weight1 += w; return true; }
            if (b.boneIndex2 == bone) { b.weight2 += w; return true; }
            if (b.boneIndex3 == bone) { b.weight3 += w; return true; }
            // A slot with weight of at most 1e-5 counts as empty, whatever bone index it still
            // holds.
            if (b.weight0 <= 1e-5f) { b.boneIndex0 = bone; b.weight0 = w; return true; }
            if (b.weight1 <= 1e-5f) { b.boneIndex1 = bone; b.weight1 = w; return true; }
            if (b.weight2 <= 1e-5f) { b.boneIndex2 = bone; b.weight2 = w; return true; }
            if (b.weight3 <= 1e-5f) { b.boneIndex3 = bone; b.weight3 = w; return true; }
            // All slots are in use: replace the smallest one.
            int arg = 0;
            // When weights tie, the lowest slot is replaced.
            float min = b.weight0;
            if (b.weight1 < min) { min = b.weight1; arg = 1; }
            if (b.weight2 < min) { min = b.weight2; arg = 2; }
            if (b.weight3 < min) { min = b.weight3; arg = 3; }
            switch (arg)
            {
                case 0: b.boneIndex0 = bone; b.weight0 = w; break;
                case 1: b.boneIndex1 = bone; b.weight1 = w; break;
                case 2: b.boneIndex2 = bone; b.weight2 = w; break;
                default: b.boneIndex3 = bone; b.weight3 = w; break;
            }
            return true;
        }

        // Move `fraction` of a vertex's weight from `fromBone` to `toBone`, then renormalize.
        static bool MoveWeight(ref BoneWeight b, int fromBone, int toBone, float fraction)
        {
            // Example: a spine weight of 0.8 and a fraction of 0.5 give take = 0.4, so 0.4 stays
            // on the spine bone and 0.4 goes to the new bone before renormalizing.
            float w = GetWeight(ref b, fromBone);
            if (w <= 1e-5f) return false;
            // Fraction is clamped to 0..1, so at most the whole weight is moved.
            float take = w * Mathf.Clamp01(fraction);
            if (take <= 1e-5f) return false;
            SetWeight(ref b, fromBone, w - take);
            AddWeight(ref b, toBone, take);
            // Renormalizes so that the four weights sum to 1 again.
            Normalize(ref b);
            return true;
        }

        static void Normalize(ref BoneWeight b)
        {
            float sum = b.weight0 + b.weight1 + b.weight2 + b.weight3;
            // With no usable weight, the whole vertex goes to boneIndex0 rather than being divided
            // by a near-zero sum.
            if (sum <= 1e-6f) { b.weight0 = 1f; return; }
            b.weight0 /= sum; b.weight1 /= sum; b.weight2 /= sum; b.weight3 /= sum;
        }
    }
}
