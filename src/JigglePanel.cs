/*
 * Draws a draggable IMGUI window that edits the jiggle settings live and takes over the cursor
 * while it is shown. Toggle flips Open: opening saves the game's cursor state, and closing
 * restores it and writes the config file. Draw runs every OnGUI pass; it re-frees the cursor,
 * loads a font once, and swaps that font into the shared skin only while the window is drawn.
 * DrawWindow binds each toggle and slider straight to a ConfigEntry and writes back only on
 * change. With debug shown, it also reads static counters and the last instance from
 * MindflayerJiggle.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UKMindflayerJiggle
{
    /// <summary>
    /// A realtime IMGUI control panel for Mindflayer Chest Jiggle.
    /// Open with F10 (configurable).
    /// </summary>
    public static class JigglePanel
    {
        /// <summary>
        /// Shared open flag, also read by the driver's Update and by the input-lock patch, so while
        /// it is true the game sees player input as locked.
        /// </summary>
        public static bool Open = false;

        /// <summary>
        /// Holds the window's position and size; Draw stores GUILayout.Window's return value here
        /// each frame, so drags persist between frames.
        /// </summary>
        private static Rect windowRect = new Rect(60, 60, 500, 640);
        private static Font cjkFont;
        /// <summary>
        /// Makes the OS font lookup run at most once, even when it fails; in that case cjkFont
        /// stays null and the skin's own font is used.
        /// </summary>
        private static bool fontTried = false;

        public static void Toggle()
        {
            Open = !Open;
            if (Open)
            {
                // Remember the game's cursor state and immediately free the cursor,
                // so the panel is always usable.
                savedLock = Cursor.lockState;
                savedVisible = Cursor.visible;
                cursorSaved = true;
                KeepCursorUnlocked();
            }
            else
            {
                RestoreCursor();
                // Closing through the key or the close button always persists the current values.
                TrySave();
            }
        }

        // While the panel is open, keep the real game cursor on every frame.
        public static void KeepCursorUnlocked()
        {
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }

        // Hand the cursor back to the game when the panel closes.
        public static void RestoreCursor()
        {
            // Makes a second call harmless: once Toggle has restored the cursor, the driver's
            // RestoreCursor call on the next frame returns here and does not overwrite whatever
            // the game has set since.
            if (!cursorSaved) return;
            Cursor.visible = savedVisible;
            Cursor.lockState = savedLock;
            cursorSaved = false;
        }

        private static bool cursorSaved = false;
        private static CursorLockMode savedLock;
        private static bool savedVisible;

        public static void Draw()
        {
            if (!Open) return;

            // The game locks the cursor while in gameplay; undo that every frame
            // while the panel is open so the player can always click the buttons.
            KeepCursorUnlocked();

            EnsureFont();

            // GUI.skin is shared by all IMGUI drawing in this pass, so the font is put back in
            // finally, even if the window code throws.
            Font prevFont = GUI.skin.font;
            if (cjkFont != null) GUI.skin.font = cjkFont;

            try
            {
                // A constant id keeps IMGUI treating this as the same window across frames, so its
                // focus and drag state carry over.
                windowRect = GUILayout.Window(19015, windowRect, DrawWindow,
                    "夺心魔胸部摇晃  |  Mindflayer Chest Jiggle  v" + JigglePlugin.Version);
            }
            finally
            {
                GUI.skin.font = prevFont;
            }
        }

        private static void EnsureFont()
        {
            if (fontTried) return;
            fontTried = true;
            try
            {
                // The font names are tried in the order given at size 14; if creation throws,
                // cjkFont stays null.
                cjkFont = Font.CreateDynamicFontFromOSFont(
                    new[] { "Microsoft YaHei", "微软雅黑", "SimHei", "Noto Sans CJK SC", "Arial Unicode MS", "Arial" }, 14);
            }
            catch (Exception)
            {
                cjkFont = null;
            }
        }

        /// <summary>
        /// Window callback invoked by GUILayout.Window. Widgets are stacked top to bottom in call
        /// order, and each helper does nothing when its entry is null.
        /// </summary>
        private static void DrawWindow(int id)
        {
            GUILayout.Space(2f);
            GUILayout.Label("F10 打开/关闭本面板 · 设置会写入 BepInEx/config");
            GUILayout.Space(6f);

            // Calls the private two-argument Toggle overload, which edits a config entry, not the
            // panel-toggling Toggle().
            Toggle("启用胸部摇晃 (Enabled)", JiggleConfig.Enabled);

            GUILayout.Space(6f);
            GUILayout.Label("— 摇晃手感 —");
            Slider("幅度 (Amplitude)", JiggleConfig.Amplitude, 0.0f, 3f, "0.00");
            Slider("频率 Hz (Frequency)", JiggleConfig.Frequency, 2f, 20f, "0.0");
            Slider("阻尼 (Damping)", JiggleConfig.Damping, 0.02f, 1f, "0.00");
            Slider("最大角度 (Max Angle)", JiggleConfig.MaxAngle, 3f, 45f, "0");
            Slider("待机微晃 (Idle Sway)", JiggleConfig.IdleSway, 0f, 1f, "0.00");

            GUILayout.Space(6f);
            GUILayout.Label("— 受击摇晃 —");
            Toggle("被打中胸部时摇晃 (Hit Reaction)", JiggleConfig.HitJiggle);
            Slider("受击强度 (Hit Strength)", JiggleConfig.HitStrength, 0f, 5f, "0.00");
            Slider("胸部命中半径 (Chest Radius)", JiggleConfig.HitRadius, 0.1f, 1.5f, "0.00");
            Toggle("打中任何部位都摇晃 (Any Hit)", JiggleConfig.AnyDamage);
            Slider("传送抖动 (Teleport Kick)", JiggleConfig.TeleportKick, 0f, 3f, "0.00");

            GUILayout.Space(6f);
            GUILayout.Label("— 其它 —");
            Toggle("显示调试信息 (Show Debug)", JiggleConfig.ShowDebug);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("重置默认", GUILayout.Width(110)))
            {
                ResetDefaults();
            }
            if (GUILayout.Button("保存配置", GUILayout.Width(110)))
            {
                TrySave();
            }
            if (GUILayout.Button("关闭 (F10)", GUILayout.Width(110)))
            {
                // Goes through Toggle() so this button restores the cursor and saves, the same as
                // pressing the key.
                Toggle();
            }
            GUILayout.EndHorizontal();

            // ShowDebug is null until the config is bound, so the diagnostics stay hidden until
            // then.
            if (JiggleConfig.ShowDebug != null && JiggleConfig.ShowDebug.Value)
            {
                GUILayout.Space(6f);
                GUILayout.Label("— 诊断 —");
                Slider("固定角度（0=正常物理）", JiggleConfig.DebugForceAngle, 0f, 45f, "0.0");
                Slider("脊椎辅助 (Spine Assist)", JiggleConfig.SpineAssist, 0f, 1f, "0.00");
                MindflayerJiggle inst = MindflayerJiggle.LastInstance;
                // LastInstance is null until a jiggle component has registered itself, and then
                // only the counters below are shown.
                if (inst != null)
                {
                    GUILayout.Label(string.Format("最近一只: L={0:F1}° R={1:F1}°  实际偏差 L={2:F1}° R={3:F1}°",
                        inst.DebugAngleL, inst.DebugAngleR, inst.DebugActualAngleL, inst.DebugActualAngleR));
                    GUILayout.Label(string.Format("骨骼={0} 渲染网格bind={1}  新骨骼权重顶点={2}",
                        inst.DebugBoneCount, inst.DebugBindposeCount, inst.DebugNewWeightVerts));
                    GUILayout.Label("末两根骨骼: " + inst.DebugBoneNames);
                }
                GUILayout.Space(4f);
                GUILayout.Label(string.Format("活动夺心魔: {0}   网格模式: {1}   仅脊椎回退: {2}",
                    MindflayerJiggle.ActiveCount, MindflayerJiggle.MeshModeCount, MindflayerJiggle.FallbackCount));
                GUILayout.Label(string.Format("每秒帧数: {0:F0}   F10 键可在 cfg 里改",
                    1.0f / Mathf.Max(0.0001f, Time.smoothDeltaTime)));
                if (MindflayerJiggle.ActiveCount == 0)
                {
                    GUILayout.Label("当前没有检测到夺心魔。进入有夺心魔的关卡或 Sandbox 生成一只即可。");
                }
            }

            GUILayout.Space(4f);
            GUILayout.Label("拖动标题栏可移动窗口。关闭面板后鼠标会恢复游戏锁定。");

            // The drag handle is the top 24 pixels; the 10000 width simply covers the whole title
            // bar whatever the window's width.
            GUI.DragWindow(new Rect(0, 0, 10000, 24));
        }

        /// <summary>
        /// Also resets LogSetup, which has no control on the panel, and saves at once, so the
        /// defaults survive a restart even if the panel is never closed.
        /// </summary>
        private static void ResetDefaults()
        {
            JiggleConfig.Enabled.Value = true;
            JiggleConfig.Amplitude.Value = 1.4f;
            JiggleConfig.Frequency.Value = 5.5f;
            JiggleConfig.Damping.Value = 0.22f;
            JiggleConfig.MaxAngle.Value = 22f;
            JiggleConfig.IdleSway.Value = 0.7f;
            JiggleConfig.SpineAssist.Value = 0f;
            JiggleConfig.HitJiggle.Value = true;
            JiggleConfig.HitStrength.Value = 1.0f;
            JiggleConfig.HitRadius.Value = 0.55f;
            JiggleConfig.AnyDamage.Value = false;
            JiggleConfig.TeleportKick.Value = 1.0f;
            JiggleConfig.ShowDebug.Value = false;
            JiggleConfig.DebugForceAngle.Value = 0f;
            JiggleConfig.LogSetup.Value = true;
            TrySave();
        }

        /// <summary>
        /// Cfg is null before the plugin's Awake runs; save exceptions are discarded, so a failed
        /// write leaves the GUI running.
        /// </summary>
        private static void TrySave()
        {
            try
            {
                if (JigglePlugin.Cfg != null) JigglePlugin.Cfg.Save();
            }
            catch (Exception) { }
        }

        private static void Toggle(string label, ConfigEntry<bool> entry)
        {
            if (entry == null) return;
            bool on = GUILayout.Toggle(entry.Value, label);
            // The entry is assigned only when the user actually changed the toggle, not on every
            // frame.
            if (on != entry.Value) entry.Value = on;
        }

        private static void Slider(string label, ConfigEntry<float> entry, float min, float max, string format)
        {
            if (entry == null) return;
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(230f));
            float v = GUILayout.HorizontalSlider(entry.Value, min, max, GUILayout.Width(160f));
            // Changes of 0.0001 or less are ignored, so small float differences don't reassign the
            // entry every frame.
            if (Mathf.Abs(v - entry.Value) > 0.0001f) entry.Value = v;
            // Shows the slider value with the given format string, e.g. "0.00" turns 1.4 into
            // "1.40".
            GUILayout.Label(v.ToString(format), GUILayout.Width(55f));
            GUILayout.EndHorizontal();
        }
    }
}
