/*
 * Holds the user settings and per-bone spring state for a chest jiggle effect. JiggleConfig binds
 * each BepInEx config entry into a static field, and JiggleBone stores one bone's rotation as an
 * axis-angle vector with its velocity. The configuration must be bound before any setting is read.
 * A bone's state is turned into a quaternion and written to the bone's local rotation only when
 * Apply or Reset is called.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UKMindflayerJiggle
{
    // ---------------------------------------------------------------------
    // Configuration
    // ---------------------------------------------------------------------
    public static class JiggleConfig
    {
        /// <summary>
        /// These stay null until Bind runs, so reading any entry before then throws a
        /// NullReferenceException.
        /// </summary>
        public static ConfigEntry<bool>   Enabled;
        public static ConfigEntry<float>  Amplitude;
        public static ConfigEntry<float>  Frequency;
        public static ConfigEntry<float>  Damping;
        public static ConfigEntry<float>  MaxAngle;
        public static ConfigEntry<float>  IdleSway;
        public static ConfigEntry<float>  SpineAssist;
        public static ConfigEntry<bool>   HitJiggle;
        public static ConfigEntry<float>  HitStrength;
        public static ConfigEntry<float>  HitRadius;
        public static ConfigEntry<bool>   AnyDamage;
        public static ConfigEntry<float>  TeleportKick;
        public static ConfigEntry<bool>   ShowDebug;
        public static ConfigEntry<string> PanelKey;
        public static ConfigEntry<bool>   LogSetup;
        public static ConfigEntry<float>  DebugForceAngle;

        /// <summary>
        /// Each entry is keyed by section and key, and BepInEx keeps entries that carry an
        /// AcceptableValueRange within that range. Renaming a section or key stops the value
        /// already saved under the old name from being read.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("General", "Enabled", true,
                "Master switch for the Mindflayer chest jiggle.");
            Amplitude = cfg.Bind("Jiggle", "Amplitude", 1.4f,
                new ConfigDescription("Overall jiggle amplitude / sensitivity to movement. 0 = no motion-driven sway, 3 = very strong.", new AcceptableValueRange<float>(0f, 3f)));
            Frequency = cfg.Bind("Jiggle", "Frequency", 5.5f,
                new ConfigDescription("Spring frequency in Hz. Higher = faster/tighter wobble, lower = loose and floaty.", new AcceptableValueRange<float>(2f, 20f)));
            Damping = cfg.Bind("Jiggle", "Damping", 0.22f,
                new ConfigDescription("Damping ratio. Lower = the chest keeps wobbling longer, higher = it settles quickly.", new AcceptableValueRange<float>(0.02f, 1f)));
            MaxAngle = cfg.Bind("Jiggle", "MaxAngle", 22f,
                new ConfigDescription("Maximum rotation of each chest bone in degrees. Prevents extreme deformation.", new AcceptableValueRange<float>(3f, 45f)));
            IdleSway = cfg.Bind("Jiggle", "IdleSway", 0.7f,
                new ConfigDescription("Small idle breathing sway so the chest still moves while the Mindflayer is standing still. 0 = off.", new AcceptableValueRange<float>(0f, 1f)));
            SpineAssist = cfg.Bind("Jiggle", "SpineAssist", 0f,
                new ConfigDescription("Safety assist: also rotate spine.002 by this fraction of the chest spring angle (capped at 8 degrees). This guarantees visible chest movement even if a rendering layer ignores the two inserted bones. 0 = off.", new AcceptableValueRange<float>(0f, 1f)));
            // This "Enabled" key does not clash with the one under "General" because entries are
            // told apart by section as well as key.
            HitJiggle = cfg.Bind("HitReaction", "Enabled", true,
                "When a hit lands on the chest, kick the jiggle spring so the chest visibly bounces.");
            HitStrength = cfg.Bind("HitReaction", "Strength", 1.0f,
                new ConfigDescription("How hard a hit kicks the chest.", new AcceptableValueRange<float>(0f, 5f)));
            HitRadius = cfg.Bind("HitReaction", "ChestRadius", 0.55f,
                new ConfigDescription("A hit counts as a chest hit when the hit point is within this many metres of either chest bone.", new AcceptableValueRange<float>(0.1f, 1.5f)));
            AnyDamage = cfg.Bind("HitReaction", "AnyHitCounts", false,
                "If true, any damage to the Mindflayer kicks the chest even when the hit point is not on the chest.");
            TeleportKick = cfg.Bind("HitReaction", "TeleportKick", 1.0f,
                new ConfigDescription("Extra jiggle kick when the Mindflayer teleports (it is an action too). 0 = off.", new AcceptableValueRange<float>(0f, 3f)));
            ShowDebug = cfg.Bind("UI", "ShowDebug", false,
                "Show extra runtime information at the bottom of the F10 panel.");
            // The key name is stored as free text and nothing here checks that it is a valid key.
            PanelKey = cfg.Bind("UI", "PanelKey", "F10",
                "Keyboard key that opens/closes the adjustment panel (UnityEngine.InputSystem.Key name, e.g. F10, F7).");
            LogSetup = cfg.Bind("Debug", "LogSetup", true,
                "Write one log line per Mindflayer when its jiggle rig is created (or when it falls back to spine-only mode).");
            // Zero is the default and means no override, so the range starts at zero.
            DebugForceAngle = cfg.Bind("Debug", "ForceAngle", 0f,
                new ConfigDescription("Diagnostic override: force both chest bones to this fixed angle in degrees (0 = normal physics). Use 15-25 to check whether the re-weighted chest actually follows the new bones.", new AcceptableValueRange<float>(0f, 45f)));
        }
    }

    // ---------------------------------------------------------------------
    // One secondary-motion bone
    // ---------------------------------------------------------------------
    public class JiggleBone
    {
        public Transform bone;
        /// <summary>
        /// The vector's direction is the rotation axis and its length is the angle in radians,
        /// which is what Apply expects.
        /// </summary>
        public Vector3 angle;          // current rotation-vector (axis*angle)
        /// <summary>
        /// Has the same axis-times-angle form as angle and is cleared together with it in Reset.
        /// </summary>
        public Vector3 angVel;         // rotation-vector velocity
        public Vector3 forwardLocal = Vector3.forward;
        public Vector3 upLocal = Vector3.up;
        public Vector3 rightLocal = Vector3.right;
        public float phase;
        public float side;
        // The quaternion last written to the bone.
        public Quaternion applied = Quaternion.identity;

        /// <summary>
        /// Clears the spring state and puts the bone back at identity, which is the pose Apply
        /// writes when the angle is zero.
        /// </summary>
        public void Reset()
        {
            angle = Vector3.zero;
            angVel = Vector3.zero;
            applied = Quaternion.identity;
            if (bone != null) bone.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Turns the rotation vector into a quaternion. For example, angle (0, 0, 0.2) has
        /// magnitude 0.2 rad, giving about 11.46 degrees around the unit axis (0, 0, 1).
        /// </summary>
        public void Apply()
        {
            if (bone == null) return;
            float mag = angle.magnitude;
            // Lengths below 1e-5 would make angle / mag unstable or divide by zero, so identity is
            // written directly in that case.
            if (mag < 1e-5f) { applied = Quaternion.identity; bone.localRotation = Quaternion.identity; return; }
            // AngleAxis expects degrees, so the magnitude is converted from radians.
            applied = Quaternion.AngleAxis(mag * Mathf.Rad2Deg, angle / mag);
            // This replaces the bone's local rotation instead of combining with it, so the bone's
            // rest rotation must be identity for a zero angle to leave it unchanged.
            bone.localRotation = applied;
        }
    }
}
