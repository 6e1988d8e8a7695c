/*
 * Runs each user-visible behaviour of the plugin end to end through Host: loading, attaching, mesh
 * building, swinging, fallback, kicks, the panel, persistence and cleanup. Tests set JiggleConfig
 * values directly, run frames, and then read the component's debug angles or the renderer's mesh
 * and bones. Each setting stays in force for the steps after it, so the order of steps within a
 * test matters. Still is shared with RuleTests so that checks can start from a settled enemy with
 * no idle sway.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UKMindflayerJiggle;
using Unity.Collections;
using UnityEngine;
using Xunit;

namespace UKMindflayerJiggle.Tests
{
    // One test for each job in shared/JOBS.md, driven as the host program drives the plugin.
    public class JobTests
    {
        private static MindflayerJiggle Jiggle(Mindflayer mf) { return mf.GetComponent<MindflayerJiggle>(); }

        // Spawns a Mindflayer with idle sway off and lets it come to rest.
        internal static Mindflayer Still(Host h)
        {
            Mindflayer mf = h.Spawn();
            // Sway is zeroed before the frames run, and 120 frames (two seconds) let the chest
            // settle so later angles can be compared with a rest value.
            JiggleConfig.IdleSway.Value = 0f;
            h.Frames(120);
            return mf;
        }

        [Fact]
        public void LoadWritesConfigPatchesAndUnloadRemovesPatches()
        {
            using (Host h = new Host().Load())
            {
                // Counts lines shaped like "Name = value" in the written .cfg; 16 settings must be
                // written.
                Assert.Equal(16, File.ReadAllLines(h.CfgPath).Count(l => Regex.IsMatch(l, @"^\w+ = ")));
                // Five patches must each log a success line.
                Assert.Equal(5, Regex.Matches(h.Log, @"Patch OK: ").Count);
                Assert.NotNull(h.Loader.GetComponent<JiggleDriver>());
                Assert.Contains("Mindflayer Chest Jiggle 1.0.1 loaded.", h.Log);
                // Opening the panel locks player input, and Unload must release that lock even
                // though the panel was never closed.
                h.Key("F10");
                Assert.True(h.Game.PlayerInputLocked);

                h.Unload();
                Assert.False(h.Game.PlayerInputLocked);
                // A Mindflayer spawned after unloading must get no jiggle, even after three
                // frames.
                Mindflayer mf = h.Spawn();
                h.Frames(3);
                Assert.Null(Jiggle(mf));
            }
        }

        [Fact]
        public void EveryMindflayerGetsExactlyOneJiggle()
        {
            using (Host h = new Host())
            {
                // One enemy exists before Load and one spawns after it, covering both paths that
                // attach a jiggle; 300 frames give any repeated attach a chance to show.
                Mindflayer before = h.Spawn();
                h.Frames(1);
                h.Load();
                Mindflayer after = h.Spawn();
                h.Frames(300);
                // FindObjectsOfTypeAll also finds inactive objects, so a count of exactly two
                // rules out hidden extra copies.
                MindflayerJiggle[] all = Resources.FindObjectsOfTypeAll<MindflayerJiggle>();
                Assert.Equal(2, all.Length);
                Assert.Single(all, j => j.gameObject == before.gameObject);
                Assert.Single(all, j => j.gameObject == after.gameObject);
            }
        }

        [Fact]
        public void MeshModeBuildsChestBonesUnderSpine002()
        {
            using (Host h = new Host().Load())
            {
                Mindflayer mf = h.Spawn();
                Mesh source = mf.smr.sharedMesh;
                // Vertex 0, on the bottom ring with 1..15, gets five influences; the vertices after
                // it must keep their own, all on spine.
                NativeArray<byte> counts = source.GetBonesPerVertex();
                // Vertex 0's entries are the first counts[0] items of flat, because flat lists
                // each vertex's weights in vertex order.
                NativeArray<BoneWeight1> flat = source.GetAllBoneWeights();
                byte[] newCounts = Enumerable.Range(0, counts.Length).Select(v => v == 0 ? (byte)5 : counts[v]).ToArray();
                // Five weights of 0.2 on bones 0 to 4 sum to 1 for vertex 0. They are followed by
                // every later vertex's entries, skipping vertex 0's original ones, so flat stays
                // in step with newCounts.
                BoneWeight1[] newFlat = Enumerable.Range(0, 5).Select(b => new BoneWeight1 { boneIndex = b, weight = 0.2f })
                    .Concat(Enumerable.Range(counts[0], flat.Length - counts[0]).Select(i => flat[i])).ToArray();
                source.SetBoneWeights(new NativeArray<byte>(newCounts, Allocator.Temp), new NativeArray<BoneWeight1>(newFlat, Allocator.Temp));
                // Keeps the four-weight view of the source so the test can show later that
                // building left it unchanged.
                BoneWeight[] sourceWeights = source.boneWeights;
                // Two frames let the jiggle attach and build its mesh.
                h.Frames(2);

                Mesh built = mf.smr.sharedMesh;
                Transform[] bones = mf.smr.bones;
                Assert.Equal("Mindflayer_Body_UKJiggle", built.name);
                // Six source bones plus the two added chest bones, each with a bind pose.
                Assert.Equal(8, bones.Length);
                Assert.Equal(8, built.bindposeCount);
                Assert.Equal(new[] { "UK_Mindflayer_Chest_L", "UK_Mindflayer_Chest_R" }, bones.Skip(6).Select(b => b.name));
                Assert.All(bones.Skip(6), b => Assert.Equal("spine.002", b.parent.name));
                Assert.True(Jiggle(mf).DebugNewWeightVerts > 0);
                Assert.Contains("Mindflayer rig built:", h.Log);
                Assert.Contains("rig verify:", h.Log);
                // Vertices 1 to 15 must not pick up bone 0 from vertex 0's extra influences; each
                // vertex keeps reading its own weights.
                Assert.All(built.boneWeights.Skip(1).Take(15), w => Assert.Equal(0, w.boneIndex0));

                // The source keeps six bind poses and its weights, and vertex stream 0 matches
                // byte for byte, so the built mesh copies that data unchanged.
                Assert.Equal(6, source.bindposeCount);
                Assert.Equal(sourceWeights, source.boneWeights);
                byte[] a = new byte[source.vertexCount * source.GetVertexBufferStride(0)], b = new byte[a.Length];
                source.GetVertexBuffer(0).GetData(a);
                built.GetVertexBuffer(0).GetData(b);
                Assert.Equal(a, b);
            }
        }

        [Fact]
        public void ChestSwingsWithinMaxAngleSettlesAndFollowsSettings()
        {
            using (Host h = new Host().Load())
            {
                Mindflayer mf = Still(h);
                MindflayerJiggle j = Jiggle(mf);
                // rest is the settled left chest angle, and the swings below are measured against
                // it.
                float rest = j.DebugAngleL;
                float moved = h.Move(mf, new Vector3(0f, 0f, 3f), 0f, 10);
                // Moving 3 units over 10 frames must swing at least 3 degrees past rest but stay
                // at or under 22 degrees, with a small tolerance.
                Assert.InRange(moved, rest + 3f, 22.001f);
                h.Frames(300);
                // After five seconds of stillness the angle must be back within 0.1 degree of
                // rest.
                Assert.InRange(j.DebugAngleL, 0f, rest + 0.1f);
                // A 120 degree turn in place must swing the chest within the same bounds as the
                // move.
                Assert.InRange(h.Move(mf, Vector3.zero, 120f, 10), rest + 3f, 22.001f);
                h.Frames(300);

                JiggleConfig.IdleSway.Value = 0.7f;
                // With sway at 0.7, sixty frames of standing still must vary the angle by more
                // than half a degree.
                float[] idle = Enumerable.Range(0, 60).Select(i => { h.Frames(1); return j.DebugAngleL; }).ToArray();
                Assert.True(idle.Max() - idle.Min() > 0.5f);

                Transform spine2 = mf.smr.bones[2];
                // SpineAssist at 1 must pass part of the motion into bone 2, turning it more than
                // half a degree from identity.
                JiggleConfig.SpineAssist.Value = 1f;
                h.Move(mf, new Vector3(0f, 0f, 3f), 0f, 10);
                Assert.True(Quaternion.Angle(spine2.localRotation, Quaternion.identity) > 0.5f);

                // A non-zero DebugForceAngle must hold both sides at that angle, to three
                // decimals, within two frames.
                JiggleConfig.DebugForceAngle.Value = 15f;
                h.Frames(2);
                Assert.Equal(15f, j.DebugAngleL, 3);
                Assert.Equal(15f, j.DebugAngleR, 3);

                JiggleConfig.DebugForceAngle.Value = 0f;
                // With the plugin disabled and the forced angle cleared, moving must leave the
                // angle at exactly zero and the left chest bone at identity.
                JiggleConfig.Enabled.Value = false;
                h.Move(mf, new Vector3(0f, 0f, 3f), 0f, 10);
                Assert.Equal(0f, j.DebugAngleL);
                Assert.Equal(Quaternion.identity, mf.smr.bones[6].localRotation);
            }
        }

        [Fact]
        public void EnemyWithoutShouldersSwaysItsSpine()
        {
            using (Host h = new Host().Load())
            {
                // Spawning without shoulders removes bones the mesh build needs, so the jiggle
                // must fall back to spine-only mode and log the reason.
                Mindflayer mf = h.Spawn(false);
                h.Frames(2);
                Assert.True(Jiggle(mf).IsFallback);
                Assert.Contains("fell back to spine-only mode: required spine/shoulder bones not found", h.Log);
                // A 90 degree turn must still bend the spine by more than 2 degrees.
                Assert.True(h.Move(mf, Vector3.zero, 90f, 10) > 2f);
            }
        }

        [Fact]
        public void ChestHitKicksNearerSideHarderUnlessSwitchedOff()
        {
            using (Host h = new Host().Load())
            {
                Mindflayer mf = Still(h);
                MindflayerJiggle j = Jiggle(mf);
                EnemyIdentifier eid = mf.GetComponent<EnemyIdentifier>();
                // The hit point is taken from the left chest bone's world position, which makes
                // the left side the nearer one.
                Vector3 left = mf.smr.bones[6].position;
                float rest = j.DebugAngleL;

                // Both the off switch and zero strength must leave the angle at rest, to two
                // decimals, after a hit.
                JiggleConfig.HitJiggle.Value = false;
                eid.DeliverDamage(mf.gameObject, Vector3.zero, left, 1f);
                h.Frames(1);
                Assert.Equal(rest, j.DebugAngleL, 2);

                JiggleConfig.HitJiggle.Value = true;
                JiggleConfig.HitStrength.Value = 0f;
                eid.DeliverDamage(mf.gameObject, Vector3.zero, left, 1f);
                h.Frames(1);
                Assert.Equal(rest, j.DebugAngleL, 2);

                JiggleConfig.HitStrength.Value = 1f;
                // The hit lands 0.1 along z from the left chest; at strength 1 the left side must
                // rise more than 3 degrees past rest and more than 1 degree past the right.
                eid.DeliverDamage(mf.gameObject, Vector3.zero, left + new Vector3(0f, 0f, 0.1f), 1f);
                h.Frames(2);
                Assert.True(j.DebugAngleL > rest + 3f);
                Assert.True(j.DebugAngleL > j.DebugAngleR + 1f);
            }
        }

        [Fact]
        public void TeleportKicksOncePerBurst()
        {
            using (Host h = new Host().Load())
            {
                Mindflayer once = Still(h), twice = h.Spawn();
                h.Frames(120);
                float rest = Jiggle(once).DebugAngleL;

                // The same kick for both; the second teleport within 0.15 s adds nothing.
                UnityEngine.Random.InitState(7);
                // Seeding the random generator the same way before each first teleport makes both
                // kicks equal, so any difference could only come from twice's extra call in the
                // same frame.
                once.TeleportTo(once.transform.position);
                UnityEngine.Random.InitState(7);
                twice.TeleportTo(twice.transform.position);
                twice.TeleportTo(twice.transform.position);
                h.Frames(3);
                Assert.True(Jiggle(once).DebugAngleL > rest + 3f);
                Assert.Equal(Jiggle(once).DebugAngleL, Jiggle(twice).DebugAngleL, 3);
                Assert.Equal(Jiggle(once).DebugAngleR, Jiggle(twice).DebugAngleR, 3);

                h.Frames(300);
                UnityEngine.Random.InitState(3);
                // A Teleport followed at once by TeleportTo must also count as one burst; this is
                // checked after five seconds of settling.
                once.Teleport();
                UnityEngine.Random.InitState(3);
                twice.Teleport();
                twice.TeleportTo(twice.transform.position);
                h.Frames(3);
                Assert.Equal(Jiggle(once).DebugAngleL, Jiggle(twice).DebugAngleL, 3);

                h.Frames(300);
                // With TeleportKick at zero, a teleport must leave the angle at rest.
                JiggleConfig.TeleportKick.Value = 0f;
                once.TeleportTo(once.transform.position);
                h.Frames(3);
                Assert.Equal(rest, Jiggle(once).DebugAngleL, 2);
            }
        }

        [Fact]
        public void PanelKeyOpensWindowThatChangesSettingsLive()
        {
            using (Host h = new Host().Load())
            {
                h.Spawn();
                h.Key("F10");
                // The key opens the window, frees and shows the cursor, and locks player input.
                Assert.Contains("Mindflayer Chest Jiggle  v1.0.1", EngineHost.Screen);
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                Assert.True(Cursor.visible);
                Assert.True(h.Game.PlayerInputLocked);

                // Clicking a toggle or moving a slider writes straight into JiggleConfig within
                // that frame.
                h.Click("Any Hit");
                Assert.True(JiggleConfig.AnyDamage.Value);
                h.Slide("Amplitude", 2.5f);
                Assert.Equal(2.5f, JiggleConfig.Amplitude.Value);
                // The debug line is absent at first and appears one frame after Show Debug is
                // clicked, reading 1 for both counts with the single spawned enemy.
                Assert.DoesNotContain("活动夺心魔", EngineHost.Screen);
                h.Click("Show Debug");
                h.Frames(1);
                Assert.Contains("活动夺心魔: 1   网格模式: 1", EngineHost.Screen);

                // That button puts Amplitude back to its 1.4 default, and the next button writes
                // the config to the .cfg, as the Damping value found in the file shows.
                h.Click("重置默认");
                Assert.Equal(1.4f, JiggleConfig.Amplitude.Value);
                JiggleConfig.Damping.Value = 0.5f;
                h.Click("保存配置");
                Assert.Contains("Damping = 0.5", File.ReadAllText(h.CfgPath));
                // Closing clears Screen, locks and hides the cursor again, and releases player
                // input.
                h.Click("关闭");
                h.Frames(1);
                Assert.False(JigglePanel.Open);
                Assert.Null(EngineHost.Screen);
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
                Assert.False(Cursor.visible);
                Assert.False(h.Game.PlayerInputLocked);

                // A name only the legacy KeyCode has still works; a name neither has opens nothing.
                JiggleConfig.PanelKey.Value = "Alpha5";
                h.Key("Alpha5");
                Assert.True(JigglePanel.Open);
                // Pressing Alpha5 again closes the panel, so the next check starts from a closed
                // panel.
                h.Key("Alpha5");
                // With an unknown name set, neither that name nor the old F10 opens the panel.
                JiggleConfig.PanelKey.Value = "NoSuchKey";
                h.Key("F10");
                Assert.False(JigglePanel.Open);
            }
        }

        [Fact]
        public void SettingsPersistAndAreClamped()
        {
            using (Host h = new Host().Load())
            {
                h.Key("F10");
                // The slider value of 9 must survive unloading and reloading.
                h.Slide("Frequency", 9f);
                h.Key("F10");
                h.Unload();
                // Amplitude 7 is written into the file while unloaded and reads back as 3 after
                // reload. MaxAngle set to 100 at runtime reads back as 45, so the limits hold both
                // on load and on assignment.
                File.WriteAllText(h.CfgPath, File.ReadAllText(h.CfgPath).Replace("Amplitude = 1.4", "Amplitude = 7"));

                h.Load();
                Assert.Equal(9f, JiggleConfig.Frequency.Value);
                Assert.Equal(3f, JiggleConfig.Amplitude.Value);
                JiggleConfig.MaxAngle.Value = 100f;
                Assert.Equal(45f, JiggleConfig.MaxAngle.Value);
            }
        }

        [Fact]
        public void RemovingTheJiggleRestoresTheEnemyAndAReplacedMeshIsRebuilt()
        {
            using (Host h = new Host().Load())
            {
                Mindflayer mf = h.Spawn();
                Mesh source = mf.smr.sharedMesh;
                // A second spawn supplies a different mesh to swap in later.
                Mesh other = h.Spawn().smr.sharedMesh;
                h.Frames(2);
                Mesh built = mf.smr.sharedMesh;
                Transform chestL = mf.smr.bones[6];

                // Destroying the component must at once give the renderer back its source mesh and
                // six bones. The == null checks use Unity's equality, which is true for destroyed
                // objects, so the built mesh and chest bone must be gone.
                UnityEngine.Object.Destroy(Jiggle(mf));
                Assert.Same(source, mf.smr.sharedMesh);
                Assert.Equal(6, mf.smr.bones.Length);
                Assert.True(built == null);
                Assert.True(chestL == null);

                // After 130 frames the renderer holds a newly built mesh again, which is kept as
                // rebuilt.
                h.Frames(130);
                Mesh rebuilt = mf.smr.sharedMesh;

                // Swapping in another mesh must, within 31 frames, destroy the previous built mesh
                // and build a new one, leaving a mesh other than the one swapped in.
                mf.smr.sharedMesh = other;
                h.Frames(31);

                Assert.True(rebuilt == null);
                Assert.True(Jiggle(mf).IsReady);
                Assert.Equal(8, mf.smr.bones.Length);
                Assert.Equal("Mindflayer_Body_UKJiggle", mf.smr.sharedMesh.name);
                Assert.NotSame(other, mf.smr.sharedMesh);

                built = mf.smr.sharedMesh;
                // Destroying the enemy must destroy its built mesh with it.
                UnityEngine.Object.Destroy(mf.gameObject);
                Assert.True(built == null);
            }
        }
    }
}
