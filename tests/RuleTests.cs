/*
 * Checks the rules underneath the behaviour tests: how spine.002 weight is split between the chest
 * bones, and that failed builds leave the renderer untouched. It also checks how hit distance and
 * radius scale a kick, and that reset restores every setting but the panel key. Weight adds up one
 * bone's share across the four legacy influence slots. This lets a vertex be compared before and
 * after the build even when its slots are reordered.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using UKMindflayerJiggle;
using UnityEngine;
using Xunit;

namespace UKMindflayerJiggle.Tests
{
    // The rules the jobs rest on.
    public class RuleTests
    {
        /// <summary>
        /// Returns 0 when the bone is in no slot, and counts it twice if it appears in two slots.
        /// </summary>
        private static float Weight(BoneWeight b, int bone)
        {
            return (b.boneIndex0 == bone ? b.weight0 : 0f) + (b.boneIndex1 == bone ? b.weight1 : 0f)
                + (b.boneIndex2 == bone ? b.weight2 : 0f) + (b.boneIndex3 == bone ? b.weight3 : 0f);
        }

        [Fact]
        public void WeightMovesFromSpine002ToLeftFirstThenRight()
        {
            using (Host h = new Host().Load())
            {
                // Vertices 99, 100 and 101 sit on the chest front at y 1.6, right of centre,
                // centre and left of centre; 101 is put on spine.001 alone.
                Mindflayer mf = h.Spawn();
                BoneWeight[] before = mf.smr.sharedMesh.boneWeights;
                // Because vertex 101 sits on bone 1 alone, it has no spine.002 weight to move and
                // must come through unchanged.
                before[101] = new BoneWeight { boneIndex0 = 1, weight0 = 1f };
                mf.smr.sharedMesh.boneWeights = before;
                h.Frames(2);
                BoneWeight[] after = mf.smr.sharedMesh.boneWeights;

                float spine002 = Weight(before[100], 2);
                // The centre vertex must hand all of its spine.002 weight to the left chest bone
                // (6) and none to the right (7).
                Assert.Equal(spine002, Weight(after[100], 6), 4);
                Assert.Equal(0f, Weight(after[100], 7));
                // The right-of-centre vertex must split the same total between both chest bones
                // and keep none on spine.002.
                Assert.True(Weight(after[99], 6) > 0f && Weight(after[99], 7) > 0f);
                Assert.Equal(spine002, Weight(after[99], 6) + Weight(after[99], 7), 4);
                Assert.Equal(0f, Weight(after[99], 2), 4);
                Assert.Equal(before[101], after[101]);
                // Every vertex's four weights must still sum to 1.
                Assert.All(after, b => Assert.Equal(1f, b.weight0 + b.weight1 + b.weight2 + b.weight3, 4));
            }
        }

        [Fact]
        public void FailedBuildsLeaveTheRendererOnItsOriginalMesh()
        {
            using (Host h = new Host().Load())
            {
                Mindflayer mf = h.Spawn();
                Mesh source = mf.smr.sharedMesh;
                Transform[] bones = mf.smr.bones;
                JiggleBone l, r;
                Mesh built;
                Transform[] newBones;
                string error;

                mf.smr.bones = bones.Take(3).ToArray();
                // With only three bones the builder must refuse with the too-small message.
                Assert.False(JiggleMesh.TryBuild(mf.smr, 1, 2, 3, 4, out l, out r, out built, out newBones, out error));
                Assert.Equal("bone array is too small", error);
                mf.smr.bones = bones;
                // A shoulder index of -1 fails with its own message; after either failure the
                // renderer keeps its mesh and no mesh is returned.
                Assert.False(JiggleMesh.TryBuild(mf.smr, 1, 2, -1, 4, out l, out r, out built, out newBones, out error));
                Assert.Equal("shoulder bones not found", error);
                Assert.Same(source, mf.smr.sharedMesh);
                Assert.Null(built);

                // With every vertex on bone 0 alone, the chest region matches nothing, so the
                // build falls back to spine-only mode without adding bones or leaving chest bone
                // objects behind.
                source.boneWeights = source.boneWeights.Select(b => new BoneWeight { boneIndex0 = 0, weight0 = 1f }).ToArray();
                h.Frames(2);
                Assert.Contains("fell back to spine-only mode: chest region matched no vertices", h.Log);
                Assert.True(mf.GetComponent<MindflayerJiggle>().IsFallback);
                Assert.Same(source, mf.smr.sharedMesh);
                Assert.Equal(6, mf.smr.bones.Length);
                Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<Transform>(), t => t.name.StartsWith("UK_Mindflayer_Chest"));
            }
        }

        [Fact]
        public void ChestHitNeedsChestRadiusAndGivesTheFartherSideLess()
        {
            using (Host h = new Host().Load())
            {
                Mindflayer mf = JobTests.Still(h);
                MindflayerJiggle j = mf.GetComponent<MindflayerJiggle>();
                EnemyIdentifier eid = mf.GetComponent<EnemyIdentifier>();
                Transform left = mf.smr.bones[6], right = mf.smr.bones[7];
                float rest = j.DebugAngleL;
                // This point lies 0.6 beyond the left chest bone, on the line from right to left,
                // so at the default radius the first hit changes nothing.
                Vector3 outside = left.position + (left.position - right.position).normalized * 0.6f;

                eid.DeliverDamage(mf.gameObject, Vector3.zero, outside, 1f);
                h.Frames(1);
                Assert.Equal(rest, j.DebugAngleL, 2);

                // At radius 0.65 the point is inside, and the farther right side must get 62 to 68
                // percent of the left side's angle.
                JiggleConfig.HitRadius.Value = 0.65f;
                eid.DeliverDamage(mf.gameObject, Vector3.zero, outside, 1f);
                h.Frames(1);
                float chestL = j.DebugAngleL;
                Assert.InRange(j.DebugAngleR / chestL, 0.62f, 0.68f);

                h.Frames(300);
                // At 0.55 the point is outside again, but with AnyDamage on the hit must kick both
                // sides alike. That kick must be more than 1 degree above rest and more than 1
                // degree below the chest hit.
                JiggleConfig.HitRadius.Value = 0.55f;
                JiggleConfig.AnyDamage.Value = true;
                eid.DeliverDamage(mf.gameObject, Vector3.zero, outside, 1f);
                h.Frames(1);
                Assert.InRange(j.DebugAngleL, rest + 1f, chestL - 1f);
                Assert.Equal(j.DebugAngleL, j.DebugAngleR, 1);
            }
        }

        [Fact]
        public void ResetRestoresEveryDefaultButPanelKey()
        {
            using (Host h = new Host().Load())
            {
                // Reads every public static field of JiggleConfig and its Value property, and
                // stores each default before anything is changed.
                FieldInfo[] fields = typeof(JiggleConfig).GetFields();
                PropertyInfo[] values = fields.Select(f => f.FieldType.GetProperty("Value")).ToArray();
                object[] defaults = fields.Select((f, i) => values[i].GetValue(f.GetValue(null))).ToArray();
                for (int i = 0; i < fields.Length; i++)
                {
                    object d = defaults[i];
                    // Bools are flipped and floats halved plus 0.1 (1.4 becomes 0.8); the
                    // remaining kind, a string, is set to F9.
                    object changed = d is bool ? !(bool)d : (d is float ? (object)((float)d * 0.5f + 0.1f) : "F9");
                    values[i].SetValue(fields[i].GetValue(null), changed);
                }

                // F9 is now the panel key, so pressing it opens the panel whose button is then
                // clicked.
                h.Key("F9");
                h.Click("重置默认");
                for (int i = 0; i < fields.Length; i++)
                    Assert.Equal(fields[i].Name == "PanelKey" ? "F9" : defaults[i], values[i].GetValue(fields[i].GetValue(null)));
                // The reset must also reach the .cfg, with LogSetup back to true and PanelKey
                // still F9.
                string cfg = File.ReadAllText(h.CfgPath);
                Assert.Contains("LogSetup = true", cfg);
                Assert.Contains("PanelKey = F9", cfg);
            }
        }
    }
}
