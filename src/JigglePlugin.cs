/*
 * Loads as a BepInEx plugin: Awake publishes the instance and config, binds the settings, applies
 * each Harmony patch class separately, and adds JiggleDriver to its own GameObject. The driver
 * polls the panel key and manages the cursor each Update. Every two unscaled seconds it attaches a
 * MindflayerJiggle to each active scene Mindflayer that lacks one, and it draws the panel from
 * OnGUI. A getter postfix makes the game report player input as locked while the panel is open.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UKMindflayerJiggle
{
    [BepInPlugin(Guid, "Mindflayer Chest Jiggle", Version)]
    public class JigglePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf removes only the patches made here.
        /// </summary>
        public const string Guid = "com.local.ultrakill.mindflayerjiggle";
        public const string Version = "1.0.1";

        public static JigglePlugin Instance;
        public static ConfigFile Cfg;

        private Harmony harmony;

        private void Awake()
        {
            Instance = this;
            // Kept static so JigglePanel can save without holding a plugin reference.
            Cfg = Config;
            // Bound before the patches and the driver exist, because both read the JiggleConfig
            // entries.
            JiggleConfig.Bind(Config);

            harmony = new Harmony(Guid);
            TryPatch(typeof(MindflayerStartPatch), "Mindflayer.Start");
            TryPatch(typeof(DeliverDamagePatch), "EnemyIdentifier.DeliverDamage");
            TryPatch(typeof(TeleportPatch), "Mindflayer.Teleport");
            TryPatch(typeof(TeleportToPatch), "Mindflayer.TeleportTo");
            TryPatch(typeof(PanelInputLockPatch), "GameStateManager.PlayerInputLocked (panel)");

            gameObject.AddComponent<JiggleDriver>();

            Log("Mindflayer Chest Jiggle " + Version + " loaded. F10 opens the panel.");
        }

        private void TryPatch(Type type, string label)
        {
            try
            {
                // Applies only the attributes on this one class, so a missing target method fails
                // this patch alone and is logged with its label, while the other patches still
                // apply.
                harmony.PatchAll(type);
                Log("Patch OK: " + label);
            }
            catch (Exception e)
            {
                LogWarning("Patch failed: " + label + " -> " + e);
            }
        }

        private void OnDestroy()
        {
            if (harmony != null) harmony.UnpatchSelf();
        }

        public static void Log(string msg)
        {
            // Messages sent before Awake sets Instance are silently dropped.
            if (Instance != null) Instance.Logger.LogInfo(msg);
        }

        public static void LogWarning(string msg)
        {
            if (Instance != null) Instance.Logger.LogWarning(msg);
        }
    }

    /// <summary>
    /// Scans for living Mindflayers, attaches/refreshes the jiggle component,
    /// and handles the F10 panel toggle.
    /// </summary>
    public class JiggleDriver : MonoBehaviour
    {
        /// <summary>
        /// Starts at zero, so the first Update runs a scan at once.
        /// </summary>
        private float scanTimer = 0f;
        private bool wasOpen = false;

        private void Update()
        {
            HandlePanelKey();

            // The cursor is re-freed every frame while open; on the first frame after closing it
            // is restored once, and that call does nothing if Toggle already restored it.
            if (JigglePanel.Open)
                JigglePanel.KeepCursorUnlocked();
            else if (wasOpen)
                JigglePanel.RestoreCursor();
            wasOpen = JigglePanel.Open;

            // Unscaled time keeps the scan running when the time scale is zero.
            scanTimer -= Time.unscaledDeltaTime;
            if (scanTimer <= 0f)
            {
                scanTimer = 2.0f;
                ScanMindflayers();
            }
        }

        private void OnGUI()
        {
            JigglePanel.Draw();
        }

        // Finds every Mindflayer in the scene and makes sure each one has the
        // jiggle component.
        private static void ScanMindflayers()
        {
            try
            {
                // This call also returns inactive objects and ones not in a scene, which the
                // scene-validity and activeInHierarchy checks below skip.
                Mindflayer[] found = Resources.FindObjectsOfTypeAll<Mindflayer>();
                for (int i = 0; i < found.Length; i++)
                {
                    Mindflayer m = found[i];
                    if (m == null) continue;
                    GameObject go = m.gameObject;
                    if (go == null) continue;
                    if (!go.scene.IsValid() || !go.activeInHierarchy) continue;
                    // The presence check keeps repeated scans from stacking a second component on
                    // the same Mindflayer.
                    if (go.GetComponent<MindflayerJiggle>() == null)
                    {
                        go.AddComponent<MindflayerJiggle>();
                    }
                }
            }
            catch (Exception e)
            {
                JigglePlugin.LogWarning("Scan failed: " + e.Message);
            }
        }

        private static void HandlePanelKey()
        {
            if (JiggleConfig.PanelKey == null) return;
            string s = JiggleConfig.PanelKey.Value;
            if (string.IsNullOrEmpty(s)) return;
            s = s.Trim();

            // Prefer the new Input System keyboard; accepts names like "F10".
            Keyboard kb = Keyboard.current;
            Key key;
            // Parsing ignores case, so "f10" becomes Key.F10; once parsed, the method returns
            // whether or not the key was pressed.
            if (kb != null && Enum.TryParse(s, true, out key))
            {
                var ctrl = kb[key];
                if (ctrl != null && ctrl.wasPressedThisFrame)
                {
                    JigglePanel.Toggle();
                }
                return;
            }

            // Fallback: legacy Input for anything else.
            KeyCode code;
            // Reached only when there is no keyboard device or the name is not an Input System
            // Key; legacy Input exceptions are ignored.
            if (Enum.TryParse(s, true, out code))
            {
                try
                {
                    if (Input.GetKeyDown(code)) JigglePanel.Toggle();
                }
                catch (Exception) { }
            }
        }
    }

    // Reports player input as locked while the panel is open.
    [HarmonyPatch(typeof(GameStateManager), "get_PlayerInputLocked")]
    public static class PanelInputLockPatch
    {
        /// <summary>
        /// Runs after the original getter and forces true while the panel is open; otherwise the
        /// game's own result is kept.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (JigglePanel.Open) __result = true;
        }
    }
}
