// Stand-in for the game's classes that the plugin patches (the game is not served here), and the
// game's Mindflayer body for a host to spawn: bones named as in the game, facing +Z, with a
// closed torso mesh skinned along the spine. The patched methods are kept from being inlined, so
// their patches run however they are called.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

public class Mindflayer : MonoBehaviour
{
    public SkinnedMeshRenderer smr;

    // The enemy's own start-up (its AI) is the game's; the plugin only needs it to run.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    // Moves to a random point within a few metres.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport()
    {
        transform.position += new Vector3(UnityEngine.Random.Range(-4f, 4f), 0f, UnityEngine.Random.Range(-4f, 4f));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportTo(Vector3 position)
    {
        transform.position = position;
    }

    // Builds a Mindflayer body at a world position; without shoulders it has only the spine and
    // neck bones.
    public static Mindflayer Spawn(Vector3 position, bool shoulders)
    {
        GameObject root = new GameObject("Mindflayer");
        root.transform.position = position;
        Mindflayer mf = root.AddComponent<Mindflayer>();
        root.AddComponent<EnemyIdentifier>();
        mf.smr = root.AddComponent<SkinnedMeshRenderer>();

        // Name, parent index and mesh-space position of each bone, rotations all identity.
        List<Transform> bones = new List<Transform>();
        List<Matrix4x4> bindposes = new List<Matrix4x4>();
        Vector3[] at = { new Vector3(0f, 1f, 0f), new Vector3(0f, 1.2f, 0f), new Vector3(0f, 1.45f, 0f), new Vector3(-0.2f, 1.75f, 0f), new Vector3(0.2f, 1.75f, 0f), new Vector3(0f, 1.8f, 0f) };
        string[] names = { "spine", "spine.001", "spine.002", "shoulder.L", "shoulder.R", "neck" };
        int[] parents = { -1, 0, 1, 2, 2, 2 };
        Transform[] made = new Transform[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            if (!shoulders && names[i].StartsWith("shoulder")) continue;
            made[i] = new GameObject(names[i]).transform;
            Transform parent = parents[i] < 0 ? root.transform : made[parents[i]];
            made[i].SetParent(parent, false);
            made[i].localPosition = at[i] - (parents[i] < 0 ? Vector3.zero : at[parents[i]]);
            bones.Add(made[i]);
            bindposes.Add(Matrix4x4.Translate(-at[i]));
        }
        mf.smr.bones = bones.ToArray();
        mf.smr.sharedMesh = TorsoMesh(bindposes.ToArray(), bones.Count - 1);
        return mf;
    }

    // An elliptic tube from y 1.0 to 1.8 with closed ends: the sides are submesh 0, the caps
    // submesh 1. Each vertex is weighted between the two spine-chain bones around its height.
    private static Mesh TorsoMesh(Matrix4x4[] bindposes, int neckIndex)
    {
        const int rings = 9, segments = 16;
        float[] chainY = { 1f, 1.2f, 1.45f, 1.8f };
        int[] chainBone = { 0, 1, 2, neckIndex };
        List<Vector3> pos = new List<Vector3>();
        List<Vector3> nrm = new List<Vector3>();
        List<Vector2> uv = new List<Vector2>();
        for (int r = 0; r < rings; r++)
        {
            for (int s = 0; s < segments; s++)
            {
                double a = 2.0 * Math.PI * s / segments;
                float c = (float)Math.Cos(a), sn = (float)Math.Sin(a);
                pos.Add(new Vector3(0.2f * c, 1f + 0.1f * r, 0.13f * sn));
                nrm.Add(new Vector3(c / 0.2f, 0f, sn / 0.13f).normalized);
                uv.Add(new Vector2((float)s / segments, r / (rings - 1f)));
            }
        }
        pos.Add(new Vector3(0f, 1f, 0f)); nrm.Add(-Vector3.up); uv.Add(new Vector2(0.5f, 0f));
        pos.Add(new Vector3(0f, 1.8f, 0f)); nrm.Add(Vector3.up); uv.Add(new Vector2(0.5f, 1f));
        int bottom = rings * segments, top = bottom + 1;

        List<int> sides = new List<int>(), caps = new List<int>();
        for (int r = 0; r < rings - 1; r++)
        {
            for (int s = 0; s < segments; s++)
            {
                int a = r * segments + s, b = r * segments + (s + 1) % segments;
                sides.AddRange(new[] { a, a + segments, b, b, a + segments, b + segments });
            }
        }
        for (int s = 0; s < segments; s++)
        {
            caps.AddRange(new[] { bottom, (s + 1) % segments, s });
            int t = (rings - 1) * segments;
            caps.AddRange(new[] { top, t + s, t + (s + 1) % segments });
        }

        BoneWeight[] weights = new BoneWeight[pos.Count];
        for (int i = 0; i < pos.Count; i++)
        {
            int k = 0;
            while (k < chainY.Length - 2 && pos[i].y > chainY[k + 1]) k++;
            float up = Mathf.Clamp01((pos[i].y - chainY[k]) / (chainY[k + 1] - chainY[k]));
            weights[i].boneIndex0 = chainBone[k];
            weights[i].weight0 = 1f - up;
            weights[i].boneIndex1 = chainBone[k + 1];
            weights[i].weight1 = up;
        }

        Mesh m = new Mesh();
        m.name = "Mindflayer_Body";
        m.SetVertices(pos.ToArray());
        m.SetNormals(nrm.ToArray());
        m.SetUVs(0, uv.ToArray());
        m.boneWeights = weights;
        m.bindposes = bindposes;
        m.subMeshCount = 2;
        m.SetIndices(sides.ToArray(), MeshTopology.Triangles, 0, true);
        m.SetIndices(caps.ToArray(), MeshTopology.Triangles, 1, true);
        return m;
    }
}

public class EnemyIdentifier : MonoBehaviour
{
    // The game's damage model is its own; the plugin only reacts to the call.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeliverDamage(GameObject target, Vector3 force, Vector3 hitPoint, float multiplier)
    {
    }
}

public class GameStateManager : MonoBehaviour
{
    // Nothing in this stand-in locks the player's input of its own.
    public bool PlayerInputLocked
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return false; }
    }
}
