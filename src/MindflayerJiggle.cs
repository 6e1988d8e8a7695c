/*
 * Adds spring-driven chest motion to each Mindflayer. A Harmony postfix on Start attaches
 * MindflayerJiggle. Its LateUpdate retries setup until it finds spine and shoulder bones and
 * JiggleMesh.TryBuild succeeds ("mesh mode", two added jiggle bones); otherwise it rotates the
 * spine2 bone directly ("fallback mode"). Each frame spine2's world motion is finite-differenced
 * into acceleration and angular velocity, turned into a target angle per bone, and a damped spring
 * is stepped toward it. Damage and teleport patches add angular-velocity impulses through OnHit
 * and OnTeleport, and static counters track how many instances are in each mode.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UKMindflayerJiggle
{
    /// <summary>
    /// The high execution order makes this LateUpdate run after scripts with a lower order value,
    /// so the rotations written here come after theirs within the frame.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public class MindflayerJiggle : MonoBehaviour
    {
        /// <summary>
        /// Counters are shared by all instances: incremented when an instance enters a mode,
        /// decremented in Teardown and clamped at zero.
        /// </summary>
        public static int ActiveCount;
        public static int MeshModeCount;
        public static int FallbackCount;

        private Mindflayer mf;
        private SkinnedMeshRenderer smr;
        private Transform spine1, spine2;

        /// <summary>
        /// ready means mesh mode is running and fallback means spine-only mode is running; Teardown
        /// clears both.
        /// </summary>
        private bool ready;
        private bool fallback;
        /// <summary>
        /// An unscaled-time gate, so EnsureSetup does real work at most once every 0.5 s even while
        /// the game is paused or slowed.
        /// </summary>
        private float nextRetry;

        /// <summary>
        /// The two chest bones produced by TryBuild; Teardown destroys their GameObjects together
        /// with builtMesh.
        /// </summary>
        private JiggleBone left, right;
        private Mesh sourceMesh;
        private Mesh builtMesh;
        /// <summary>
        /// The renderer's bone array from before the build. It is put back when the renderer is
        /// restored or when its mesh is swapped away from builtMesh.
        /// </summary>
        private Transform[] originalBones;

        /// <summary>
        /// Previous spine2 pose and velocity used by SampleMotion; hasPrev false makes the next
        /// sample only record the pose.
        /// </summary>
        private Vector3 prevPos;
        private Quaternion prevRot;
        private Vector3 lastVel;
        private bool hasPrev;
        private bool hasLastVel;
        /// <summary>
        /// fb is the spring state used in fallback mode. fbLastOffset and fbLastWritten record what
        /// RestoreFallbackBase last added to spine2 and wrote, so the next call can strip its own
        /// offset instead of stacking it.
        /// </summary>
        private JiggleBone fb;
        private bool fbHasState;
        private Quaternion fbLastOffset = Quaternion.identity;
        private Quaternion fbLastWritten = Quaternion.identity;

        private float lastTeleportKick;
        private bool loggedAngle;
        private bool verified;
        /// <summary>
        /// Stays -1 until VerifyRig has run.
        /// </summary>
        private int newBoneWeightVerts = -1;

        // expose for debug overlay
        public bool IsReady { get { return ready; } }
        public bool IsFallback { get { return fallback; } }
        /// <summary>
        /// angle holds axis times radians, so its magnitude is the spring angle; shown in degrees,
        /// or -1 when there is no bone.
        /// </summary>
        public float DebugAngleL { get { return left == null ? -1f : left.angle.magnitude * Mathf.Rad2Deg; } }
        public float DebugAngleR { get { return right == null ? -1f : right.angle.magnitude * Mathf.Rad2Deg; } }
        /// <summary>
        /// Degrees between the bone's current local rotation and the rotation stored in the
        /// JiggleBone's applied field.
        /// </summary>
        public float DebugActualAngleL { get { return (left == null || left.bone == null) ? -1f : Quaternion.Angle(left.bone.localRotation, left.applied); } }
        public float DebugActualAngleR { get { return (right == null || right.bone == null) ? -1f : Quaternion.Angle(right.bone.localRotation, right.applied); } }
        public int DebugBoneCount { get { return (smr != null && smr.bones != null) ? smr.bones.Length : -1; } }
        public int DebugBindposeCount { get { return (smr != null && smr.sharedMesh != null) ? smr.sharedMesh.bindposeCount : -1; } }
        public int DebugNewWeightVerts { get { return newBoneWeightVerts; } }
        public string DebugBoneNames
        {
            get
            {
                // Reports the last two bones of the renderer, the ones VerifyRig treats as the
                // jiggle bones; "-" with fewer than two bones.
                if (smr == null || smr.bones == null || smr.bones.Length < 2) return "-";
                return smr.bones[smr.bones.Length - 2].name + " / " + smr.bones[smr.bones.Length - 1].name;
            }
        }

        /// <summary>
        /// Set to whichever instance most recently entered mesh or fallback mode.
        /// </summary>
        public static MindflayerJiggle LastInstance;

        /// <summary>
        /// Clearing the gate lets a re-enabled component try setup on its very next LateUpdate.
        /// </summary>
        private void OnEnable() { nextRetry = 0f; }
        /// <summary>
        /// Passing true puts the original mesh and bones back on the renderer before the created
        /// objects are destroyed.
        /// </summary>
        private void OnDestroy() { Teardown(true); }

        private void LateUpdate()
        {
            // If something replaced the renderer's mesh, mesh mode no longer matches it. The bone
            // array is reset only when its length differs from the original, and Teardown(false)
            // leaves the new mesh in place so EnsureSetup can rebuild from it.
            if (ready && smr != null && smr.sharedMesh != builtMesh)
            {
                try { if (originalBones != null && smr.bones != null && smr.bones.Length != originalBones.Length) smr.bones = originalBones; } catch (Exception) { }
                Teardown(false);
            }
            // Setup and simulation happen in the same frame, so a successful setup starts
            // simulating at once.
            if (!ready && !fallback) EnsureSetup();
            if (ready) SimulateMesh();
            else if (fallback) SimulateFallback();

            // verified is never cleared, so VerifyRig runs only once per component, after the
            // first mesh-mode step has written the bones.
            if (ready && !verified)
            {
                verified = true;
                VerifyRig();
            }
        }

        /// <summary>
        /// Counts the vertices with any of their four influence indices pointing at the last two
        /// bone slots, logs that with the mesh and bone counts, and stores the count for the debug
        /// property. Errors are logged, not thrown.
        /// </summary>
        private void VerifyRig()
        {
            try
            {
                int n = 0;
                Mesh m = smr != null ? smr.sharedMesh : null;
                if (m != null && smr.bones != null && smr.bones.Length >= 2)
                {
                    int li = smr.bones.Length - 2, ri = smr.bones.Length - 1;
                    BoneWeight[] w = m.boneWeights;
                    for (int i = 0; i < w.Length; i++)
                        if (w[i].boneIndex0 == li || w[i].boneIndex0 == ri || w[i].boneIndex1 == li || w[i].boneIndex1 == ri
                         || w[i].boneIndex2 == li || w[i].boneIndex2 == ri || w[i].boneIndex3 == li || w[i].boneIndex3 == ri) n++;
                }
                newBoneWeightVerts = n;
                JigglePlugin.Log(string.Format("rig verify: shared={0} bind={1} bones={2} newWeightVerts={3} actualL={4:F1} actualR={5:F1}",
                    m != null ? m.name : "null", m != null ? m.bindposeCount : -1,
                    smr != null && smr.bones != null ? smr.bones.Length : -1, n,
                    DebugActualAngleL, DebugActualAngleR));
            }
            catch (Exception e)
            {
                JigglePlugin.LogWarning("rig verify failed: " + e.Message);
            }
        }

        private void EnsureSetup()
        {
            if (Time.unscaledTime < nextRetry) return;
            // The gate is set before any early return, so every failed attempt waits 0.5 s before
            // the next try.
            nextRetry = Time.unscaledTime + 0.5f;

            if (mf == null) mf = GetComponent<Mindflayer>();
            if (mf == null) return;
            // Picks up the Mindflayer's current renderer in case it was replaced.
            if (smr == null || smr != mf.smr) smr = mf.smr;
            if (smr == null) return;

            Mesh shared = smr.sharedMesh;
            if (shared == null) return;

            if (fallback)
            {
                if (shared == sourceMesh) return;
                Teardown(false);
            }

            Transform[] bones = smr.bones;
            // Rigs with fewer than four bones are not handled; the check repeats on the next
            // retry.
            if (bones == null || bones.Length < 4) return;

            // Spine lookups fall back to indices 1 and 2, but shoulders use -1, so a missing
            // shoulder always sends setup to fallback mode.
            int i1 = FindBone(bones, "spine.001", "spine1", 1);
            int i2 = FindBone(bones, "spine.002", "spine2", 2);
            int iL = FindBone(bones, "shoulder.l", "shoulder_l", -1);
            int iR = FindBone(bones, "shoulder.r", "shoulder_r", -1);

            if (i1 < 0 || i2 < 0 || iL < 0 || iR < 0)
            {
                StartFallback(bones, i2, "required spine/shoulder bones not found");
                return;
            }

            // Recorded before the build so the failure path below and Teardown can restore them.
            sourceMesh = shared;
            originalBones = bones;
            spine1 = bones[i1];
            spine2 = bones[i2];

            JiggleBone bL, bR;
            Mesh built;
            Transform[] nb;
            string err;
            if (!JiggleMesh.TryBuild(smr, i1, i2, iL, iR, out bL, out bR, out built, out nb, out err))
            {
                // ensure renderer is back on the original
                try { if (smr != null && sourceMesh != null) smr.sharedMesh = sourceMesh;
                      if (smr != null && originalBones != null) smr.bones = originalBones; } catch (Exception) { }
                StartFallback(bones, i2, err);
                return;
            }

            builtMesh = built;
            left = bL; right = bR;
            // The right side's phase is offset by 1.7 rad so the idle sway of the two sides does
            // not line up.
            left.phase = UnityEngine.Random.Range(0f, 10f);
            right.phase = left.phase + 1.7f;
            // hasPrev false makes the first sample only record spine2's pose, so setup never
            // produces a jolt.
            ready = true; fallback = false; fb = null; hasPrev = false; loggedAngle = false;
            LastInstance = this;
            ActiveCount++; MeshModeCount++;
            // The attach message needs LogSetup to exist and be true, while the fallback warning
            // also logs when the setting is absent.
            if (JiggleConfig.LogSetup != null && JiggleConfig.LogSetup.Value)
                JigglePlugin.Log("Mindflayer chest jiggle attached (mesh mode).");
        }

        /// <summary>
        /// Drives spine2 itself with one spring whose local axes are the plain unit axes. Returns
        /// without changing mode when the spine2 index is out of range.
        /// </summary>
        private void StartFallback(Transform[] bones, int spine2Index, string reason)
        {
            if (spine2Index < 0 || bones == null || spine2Index >= bones.Length) return;

            fallback = true;
            ready = false;
            spine2 = bones[spine2Index];
            int spine1Ix = FindBone(bones, "spine.001", "spine1", 1);
            spine1 = spine1Ix >= 0 && spine1Ix < bones.Length ? bones[spine1Ix] : null;
            sourceMesh = smr != null ? smr.sharedMesh : null;

            // fb has no mesh; its angle becomes an offset on spine2's local rotation in
            // SimulateFallback.
            fb = new JiggleBone();
            fb.bone = spine2;
            fb.forwardLocal = Vector3.forward;
            fb.upLocal = Vector3.up;
            fb.rightLocal = Vector3.right;
            fb.phase = UnityEngine.Random.Range(0f, 10f);
            // fbHasState false makes the next RestoreFallbackBase take spine2's current rotation
            // as the base instead of stripping an old offset.
            fbHasState = false;
            hasPrev = false;
            LastInstance = this;
            ActiveCount++; FallbackCount++;
            if (JiggleConfig.LogSetup == null || JiggleConfig.LogSetup.Value)
                JigglePlugin.LogWarning("Mindflayer jiggle fell back to spine-only mode: " + reason);
        }

        private void Teardown(bool restoreRenderer)
        {
            if (restoreRenderer)
            {
                try
                {
                    // The renderer is restored only when a built mesh exists, so in fallback mode
                    // it is left as it is.
                    if (smr != null && builtMesh != null && sourceMesh != null && originalBones != null)
                    {
                        smr.sharedMesh = sourceMesh;
                        smr.bones = originalBones;
                    }
                }
                catch (Exception) { }
            }

            if (left != null && left.bone != null) UnityEngine.Object.Destroy(left.bone.gameObject);
            if (right != null && right.bone != null) UnityEngine.Object.Destroy(right.bone.gameObject);
            if (builtMesh != null) UnityEngine.Object.Destroy(builtMesh);

            // The decrements read ready and fallback before they are cleared below, so this block
            // must stay ahead of the reset.
            if (ready) MeshModeCount--;
            if (fallback) FallbackCount--;
            if (ready || fallback) ActiveCount--;
            if (ActiveCount < 0) ActiveCount = 0;
            if (MeshModeCount < 0) MeshModeCount = 0;
            if (FallbackCount < 0) FallbackCount = 0;

            // fbHasState and verified are not reset here.
            left = null; right = null;
            builtMesh = null; sourceMesh = null; originalBones = null;
            fb = null;
            ready = false; fallback = false; hasPrev = false;
        }

        // ---- mesh mode ----
        private void SimulateMesh()
        {
            // Returns quietly if setup left any needed reference missing.
            if (left == null || right == null || spine2 == null) return;

            // A forced debug angle bypasses the physics. Both bones are set to that many degrees
            // about the left bone's right axis, with velocities zeroed. For example, 20 gives
            // 0.349 rad.
            float dbg = JiggleConfig.DebugForceAngle != null ? JiggleConfig.DebugForceAngle.Value : 0f;
            if (dbg > 0.01f)
            {
                RestoreFallbackBase(Quaternion.identity);
                Vector3 axis = left.rightLocal.sqrMagnitude > 1e-4f ? left.rightLocal.normalized : Vector3.right;
                float a = dbg * Mathf.Deg2Rad;
                left.angle = axis * a; right.angle = axis * a;
                left.angVel = Vector3.zero; right.angVel = Vector3.zero;
                left.Apply(); right.Apply();
                return;
            }

            // When disabled, the springs are reset, any spine tilt is removed, and hasPrev is
            // cleared so re-enabling does not read the gap as motion.
            if (JiggleConfig.Enabled == null || !JiggleConfig.Enabled.Value)
            {
                left.Reset(); right.Reset();
                RestoreFallbackBase(Quaternion.identity);
                hasPrev = false;
                return;
            }

            // A paused frame is skipped. Long frames are integrated as 0.05 s, so a 0.2 s hitch
            // gives one bounded spring step instead of a large one.
            float dt = Time.deltaTime;
            if (dt <= 1e-6f) return;
            if (dt > 0.05f) dt = 0.05f;

            Vector3 acc, angVel;
            if (!SampleMotion(dt, out acc, out angVel)) return;

            // Motion is turned into spine2's local space, the space in which the bones'
            // forwardLocal, upLocal and rightLocal axes are combined with it in StepBone.
            Vector3 aLocal = spine2.InverseTransformDirection(acc);
            Vector3 wLocal = spine2.InverseTransformDirection(angVel);

            // Same scale on both sides; the opposite sideSign gives the small constant spread
            // added in StepBone.
            StepBone(left, aLocal, wLocal, dt, 1f, 1f);
            StepBone(right, aLocal, wLocal, dt, 1f, -1f);
            ApplySpineAssist();

            // Logs once per setup, the first time the left angle passes 1 degree.
            if (!loggedAngle && left.angle.magnitude * Mathf.Rad2Deg > 1f)
            {
                loggedAngle = true;
                if (JiggleConfig.LogSetup == null || JiggleConfig.LogSetup.Value)
                    JigglePlugin.Log(string.Format("jiggle active: L={0:F1}deg R={1:F1}deg bones={2}/{3}",
                        left.angle.magnitude * Mathf.Rad2Deg, right.angle.magnitude * Mathf.Rad2Deg,
                        DebugBoneCount, DebugBindposeCount));
            }
        }

        /// <summary>
        /// A damped spring on a rotation vector. Stiffness k is (2πf)² and damping c is 2ζω. For
        /// example, 2 Hz gives w≈12.57 and k≈157.9, and damping 0.5 gives c≈12.57. Velocity is
        /// updated before angle, velocity is capped at 60 rad/s, and angle at MaxAngle.
        /// </summary>
        private void StepBone(JiggleBone b, Vector3 aLocal, Vector3 wLocal, float dt, float scale, float sideSign)
        {
            // An amplitude at or near zero resets the bone instead of simulating.
            float amplitude = JiggleConfig.Amplitude.Value * scale;
            if (amplitude <= 1e-4f) { b.Reset(); return; }

            float maxAngle = JiggleConfig.MaxAngle.Value * Mathf.Deg2Rad;
            float freq = JiggleConfig.Frequency.Value;
            float w = Mathf.PI * 2f * freq;
            float k = w * w;
            float c = 2f * JiggleConfig.Damping.Value * w;

            // Sideways acceleration tips the bone about the axis crossed with forward, forward
            // acceleration tips it about its right axis, and body rotation drives it the opposite
            // way, which makes it lag.
            Vector3 drive = -Vector3.Cross(b.forwardLocal, aLocal) * (0.030f * amplitude);
            drive += b.rightLocal * (-Vector3.Dot(aLocal, b.forwardLocal) * (0.018f * amplitude));
            drive += (-wLocal) * (0.12f * amplitude);

            // Idle sway adds three sines at 1.9, 1.3 and 1.5 rad/s. With amplitude 1 and IdleSway
            // 1, each component swings up to 0.065 rad.
            float sway = JiggleConfig.IdleSway.Value;
            if (sway > 1e-4f)
            {
                float swayAmp = (0.020f + 0.045f * amplitude);
                float t = Time.time;
                drive += new Vector3(
                    Mathf.Sin(t * 1.9f + b.phase),
                    Mathf.Sin(t * 1.3f + b.phase * 2.1f),
                    Mathf.Sin(t * 1.5f + b.phase * 1.3f)) * (swayAmp * sway);
            }
            // A small fixed bias along the right axis: +0.004·amplitude rad on the left and
            // -0.004·amplitude on the right.
            drive += b.rightLocal * (0.004f * amplitude * sideSign);

            // The target is clamped before the spring step, so even a clamped 80 m/s² jolt cannot
            // aim past MaxAngle.
            drive = Vector3.ClampMagnitude(drive, maxAngle);
            Vector3 accel = (drive - b.angle) * k - b.angVel * c;
            b.angVel += accel * dt;
            b.angVel = Vector3.ClampMagnitude(b.angVel, 60f);
            b.angle += b.angVel * dt;
            b.angle = Vector3.ClampMagnitude(b.angle, maxAngle);
            b.Apply();
        }

        // Optional spine tilt that follows the left jiggle angle, capped at 8 degrees.
        private void ApplySpineAssist()
        {
            // The tilt goes through RestoreFallbackBase, so it replaces last frame's tilt instead
            // of adding to it.
            if (left == null || spine2 == null) return;
            float assist = JiggleConfig.SpineAssist != null ? JiggleConfig.SpineAssist.Value : 0f;
            if (assist <= 0.0001f) { RestoreFallbackBase(Quaternion.identity); return; }

            // For example, a left angle of 0.2 rad with assist 0.5 gives 0.1 rad (5.7°), under the
            // 8° cap of 0.1396 rad.
            float ang = left.angle.magnitude * assist;
            float cap = 8f * Mathf.Deg2Rad;
            if (ang > cap) ang = cap;
            if (ang < 0.0001f) { RestoreFallbackBase(Quaternion.identity); return; }

            // The tilt axis is the left bone's angle direction, applied in spine2's local
            // rotation.
            RestoreFallbackBase(Quaternion.AngleAxis(ang * Mathf.Rad2Deg, left.angle.normalized));
        }

        // ---- fallback mode (spine only, no mesh) ----
        private void SimulateFallback()
        {
            // Here DebugForceAngle is used directly as degrees about the X axis.
            if (fb == null || spine2 == null) return;

            float dbg = JiggleConfig.DebugForceAngle != null ? JiggleConfig.DebugForceAngle.Value : 0f;
            if (dbg > 0.01f) { RestoreFallbackBase(Quaternion.AngleAxis(dbg, Vector3.right)); return; }

            if (JiggleConfig.Enabled == null || !JiggleConfig.Enabled.Value)
            {
                RestoreFallbackBase(Quaternion.identity);
                return;
            }

            float dt = Time.deltaTime;
            if (dt <= 1e-6f) return;
            if (dt > 0.05f) dt = 0.05f;

            Vector3 acc, angVel;
            if (!SampleMotion(dt, out acc, out angVel)) return;

            // Motion is expressed in spine2's parent space here, unlike mesh mode, which uses
            // spine2's own space; with no parent, world space is used.
            Transform par = spine2.parent;
            Vector3 aLocal = par != null ? par.InverseTransformDirection(acc) : acc;
            Vector3 wLocal = par != null ? par.InverseTransformDirection(angVel) : angVel;

            // Compared with mesh mode, amplitude is 35% and the angle cap is 40%, so MaxAngle 25
            // allows 10° here. There is no sway or side bias.
            float amplitude = JiggleConfig.Amplitude.Value * 0.35f;
            float maxAngle = JiggleConfig.MaxAngle.Value * Mathf.Deg2Rad * 0.4f;
            float w = Mathf.PI * 2f * JiggleConfig.Frequency.Value;
            float k = w * w;
            float c = 2f * JiggleConfig.Damping.Value * w;

            Vector3 drive = -Vector3.Cross(Vector3.forward, aLocal) * (0.030f * amplitude);
            drive += (-wLocal) * (0.12f * amplitude);
            drive = Vector3.ClampMagnitude(drive, maxAngle);

            Vector3 accel = (drive - fb.angle) * k - fb.angVel * c;
            fb.angVel += accel * dt;
            fb.angVel = Vector3.ClampMagnitude(fb.angVel, 60f);
            fb.angle += fb.angVel * dt;
            fb.angle = Vector3.ClampMagnitude(fb.angle, maxAngle);

            // Turns the rotation vector into a quaternion; a near-zero angle gives identity so the
            // axis is never divided by about zero.
            float ang = fb.angle.magnitude;
            Quaternion offset = ang < 1e-5f ? Quaternion.identity : Quaternion.AngleAxis(ang * Mathf.Rad2Deg, fb.angle / ang);
            RestoreFallbackBase(offset);
        }

        /// <summary>
        /// Applies offset on top of spine2's base rotation. If spine2 still holds what was written
        /// last time (within 0.5°), nothing else has posed it, so the old offset is removed to
        /// recover the base; otherwise the current rotation is the new base. Passing identity
        /// removes the tilt.
        /// </summary>
        private void RestoreFallbackBase(Quaternion offset)
        {
            if (spine2 == null) return;
            Quaternion cur = spine2.localRotation;
            Quaternion baseRot;
            if (fbHasState && Quaternion.Angle(cur, fbLastWritten) < 0.5f)
                baseRot = cur * Quaternion.Inverse(fbLastOffset);
            else
                baseRot = cur;
            spine2.localRotation = baseRot * offset;
            fbLastOffset = offset;
            fbLastWritten = spine2.localRotation;
            fbHasState = true;
        }

        /// <summary>
        /// Estimates spine2's world linear acceleration and angular velocity by finite differences
        /// over dt. Returns false on the first call after hasPrev is cleared, which only records
        /// the pose.
        /// </summary>
        private bool SampleMotion(float dt, out Vector3 acc, out Vector3 angVel)
        {
            acc = Vector3.zero; angVel = Vector3.zero;
            if (spine2 == null) return false;

            Vector3 pos = spine2.position;
            Quaternion rot = spine2.rotation;

            if (!hasPrev)
            {
                prevPos = pos; prevRot = rot; lastVel = Vector3.zero; hasPrev = true; hasLastVel = false;
                return false;
            }

            float inv = 1f / dt;
            Vector3 vel = (pos - prevPos) * inv;
            // The second sample has no earlier velocity to difference against, so it gives no
            // acceleration; an enemy already moving would otherwise get a full-strength jolt.
            if (!hasLastVel) { lastVel = vel; hasLastVel = true; }
            acc = (vel - lastVel) * inv;
            lastVel = vel;

            // The world-space rotation from the previous frame to this one. ToAngleAxis gives
            // 0–360°, so angles over 180 are made negative to take the short way round.
            Quaternion dq = rot * Quaternion.Inverse(prevRot);
            float ang; Vector3 axis;
            dq.ToAngleAxis(out ang, out axis);
            if (ang > 180f) ang -= 360f;
            angVel = axis * (ang * Mathf.Deg2Rad * inv);

            prevPos = pos; prevRot = rot;

            // Caps acceleration at 80 m/s² (6400 = 80²) and angular velocity at 15 rad/s (225 =
            // 15²).
            if (acc.sqrMagnitude > 6400f) acc = acc.normalized * 80f;
            if (angVel.sqrMagnitude > 225f) angVel = angVel.normalized * 15f;
            return true;
        }

        /// <summary>
        /// Adds an angular-velocity impulse for a hit. A zero hit point counts as "no point".
        /// </summary>
        public void OnHit(Vector3 hitPoint, Vector3 force)
        {
            if (JiggleConfig.Enabled == null || !JiggleConfig.Enabled.Value) return;
            if (JiggleConfig.HitJiggle == null || !JiggleConfig.HitJiggle.Value) return;
            if (!ready && !fallback) return;

            bool any = JiggleConfig.AnyDamage != null && JiggleConfig.AnyDamage.Value;
            float radius = JiggleConfig.HitRadius != null ? JiggleConfig.HitRadius.Value : 0.55f;

            bool hasPoint = hitPoint.sqrMagnitude > 1e-6f;
            float dL = float.MaxValue, dR = float.MaxValue;
            if (ready && left != null && left.bone != null)
            {
                dL = Vector3.Distance(hitPoint, left.bone.position);
                dR = Vector3.Distance(hitPoint, right.bone.position);
            }
            // A chest hit means within radius of either jiggle bone, or in fallback mode within
            // radius of a point 0.15 up from spine2.
            bool chestHit = hasPoint && (dL <= radius || dR <= radius);
            if (!chestHit && fallback && hasPoint && spine2 != null)
            {
                Vector3 chest = spine2.position + spine2.up * 0.15f;
                chestHit = Vector3.Distance(hitPoint, chest) <= radius;
            }

            // Non-chest hits are ignored unless AnyDamage is on, and then they use half the chest
            // strength below.
            if (!any && !chestHit) return;

            float strength = JiggleConfig.HitStrength != null ? JiggleConfig.HitStrength.Value : 1f;
            if (strength <= 1e-4f) return;

            // Direction falls back from the force, to the hit point relative to spine2, to
            // spine2's forward, so normalizing never sees a zero vector.
            Vector3 dir = force;
            if (dir.sqrMagnitude < 1e-4f) dir = hasPoint ? (hitPoint - spine2.position) : spine2.forward;
            if (dir.sqrMagnitude < 1e-4f) dir = spine2.forward;
            dir.Normalize();

            Vector3 dirLocal = spine2.InverseTransformDirection(dir);
            // The kick axis crosses the bone's up with the hit direction and adds a turn about
            // right scaled by the forward component; the fallback spring uses the plain unit axes.
            Vector3 kick = Vector3.Cross(left != null ? left.upLocal : Vector3.up, dirLocal);
            kick += (left != null ? left.rightLocal : Vector3.right) * (Vector3.Dot(dirLocal, left != null ? left.forwardLocal : Vector3.forward) * 0.8f);
            if (kick.sqrMagnitude < 1e-4f) kick = left != null ? left.rightLocal : Vector3.right;
            kick.Normalize();

            // For example, strength 1 on the chest gives 8 rad/s; on a chest hit nearer the left
            // bone, the right side gets 0.65 of it, 5.2 rad/s. Results are clamped to 30.
            float v = Mathf.Clamp(strength * (chestHit ? 8f : 4.0f), 0f, 30f);
            float kL = 1f, kR = 1f;
            if (chestHit && hasPoint)
            {
                if (dL < dR) kR = 0.65f; else kL = 0.65f;
            }

            if (ready)
            {
                left.angVel += kick * (v * kL);
                right.angVel += kick * (v * kR);
            }
            else if (fb != null)
            {
                fb.angVel += kick * v;
            }
        }

        /// <summary>
        /// Adds a random-direction angular-velocity impulse after a teleport.
        /// </summary>
        public void OnTeleport()
        {
            if (JiggleConfig.Enabled == null || !JiggleConfig.Enabled.Value) return;
            if (JiggleConfig.TeleportKick == null) return;
            float v = JiggleConfig.TeleportKick.Value;
            if (v <= 1e-4f) return;
            // Calls within 0.15 s of game time are merged, so back-to-back teleport calls give one
            // kick.
            if (Time.time - lastTeleportKick < 0.15f) return;
            lastTeleportKick = Time.time;

            Vector3 kick = new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f));
            if (kick.sqrMagnitude < 1e-4f) kick = Vector3.up;
            kick.Normalize();

            // The sides get 8·v and 7·v so they do not move in lockstep; fallback gets 5·v.
            if (ready && left != null && right != null)
            {
                left.angVel += kick * (8f * v);
                right.angVel += kick * (7f * v);
            }
            else if (fb != null)
            {
                fb.angVel += kick * (5f * v);
            }
        }

        /// <summary>
        /// First pass: the earliest case-insensitive exact match on either name. Second pass: the
        /// earliest name that starts with nameA. For example, "Shoulder.L" matches in the first
        /// pass and "shoulder.l.001" in the second.
        /// </summary>
        private static int FindBone(Transform[] bones, string nameA, string nameB, int fallbackIndex)
        {
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] == null) continue;
                string n = bones[i].name;
                if (string.Equals(n, nameA, StringComparison.OrdinalIgnoreCase)) return i;
                if (nameB != null && string.Equals(n, nameB, StringComparison.OrdinalIgnoreCase)) return i;
            }
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] == null) continue;
                string n = bones[i].name;
                if (n != null && n.ToLowerInvariant().StartsWith(nameA.ToLowerInvariant())) return i;
            }
            // fallbackIndex is not checked against the array here; callers rely on the four-bone
            // minimum or check the range themselves.
            return fallbackIndex;
        }
    }

    /// <summary>
    /// Attaches the component once per Mindflayer when its Start runs.
    /// </summary>
    [HarmonyPatch(typeof(Mindflayer), "Start")]
    public static class MindflayerStartPatch
    {
        private static void Postfix(Mindflayer __instance)
        {
            if (__instance == null) return;
            if (__instance.GetComponent<MindflayerJiggle>() == null)
                __instance.gameObject.AddComponent<MindflayerJiggle>();
        }
    }

    /// <summary>
    /// Runs before damage is delivered and passes the hit to the Mindflayer's jiggle component,
    /// looked up on the parents and then on the object itself.
    /// </summary>
    [HarmonyPatch(typeof(EnemyIdentifier), "DeliverDamage")]
    public static class DeliverDamagePatch
    {
        private static void Prefix(EnemyIdentifier __instance, object[] __args)
        {
            if (__instance == null || __args == null || __args.Length < 3) return;
            if (JiggleConfig.Enabled == null || !JiggleConfig.Enabled.Value) return;

            Mindflayer mf = __instance.GetComponentInParent<Mindflayer>();
            if (mf == null) mf = __instance.GetComponent<Mindflayer>();
            if (mf == null) return;

            MindflayerJiggle jiggle = mf.GetComponent<MindflayerJiggle>();
            if (jiggle == null) return;

            // Argument 1 is read as the force and argument 2 as the hit point.
            Vector3 force = (Vector3)__args[1];
            Vector3 hitPoint = (Vector3)__args[2];
            jiggle.OnHit(hitPoint, force);
        }
    }

    /// <summary>
    /// Both teleport methods route to OnTeleport, whose throttle merges calls that come close
    /// together.
    /// </summary>
    [HarmonyPatch(typeof(Mindflayer), "Teleport")]
    public static class TeleportPatch
    {
        private static void Postfix(Mindflayer __instance)
        {
            if (__instance == null) return;
            MindflayerJiggle jiggle = __instance.GetComponent<MindflayerJiggle>();
            if (jiggle != null) jiggle.OnTeleport();
        }
    }

    [HarmonyPatch(typeof(Mindflayer), "TeleportTo")]
    public static class TeleportToPatch
    {
        private static void Postfix(Mindflayer __instance)
        {
            if (__instance == null) return;
            MindflayerJiggle jiggle = __instance.GetComponent<MindflayerJiggle>();
            if (jiggle != null) jiggle.OnTeleport();
        }
    }
}
