/*
 * Sets up a scene for driving the plugin from tests the way the game and its loader would. The
 * constructor points the config path at a fresh temporary folder, captures console output into a
 * log, and creates the game state object with the cursor locked. Load then adds the plugin
 * component to a loader object. Spawn, Frames, Key, Click, Slide and Move push input and time
 * through EngineHost one 1/60 s frame at a time. Every object created goes into made, so Dispose
 * can destroy it before restoring the console and deleting the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UKMindflayerJiggle;
using UnityEngine;
using Xunit;

// The engine stand-in is global, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UKMindflayerJiggle.Tests
{
    // Does what the host program does: loads the plugin as the loader does, spawns Mindflayers,
    // runs frames and presses keys. Dispose leaves the scene as it was found.
    internal sealed class Host : IDisposable
    {
        public readonly string ConfigDir;
        public readonly GameStateManager Game;
        public GameObject Loader;
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter console = Console.Out;
        private readonly List<GameObject> made = new List<GameObject>();

        public Host(string configDir = null)
        {
            // When no folder is given, a Guid-named temp folder keeps the config files of separate
            // hosts apart.
            ConfigDir = configDir ?? Path.Combine(Path.GetTempPath(), "jiggle-" + Guid.NewGuid().ToString("N"));
            // This must be set before Load so that the plugin writes its .cfg under ConfigDir,
            // which is where CfgPath reads it.
            Paths.ConfigPath = ConfigDir;
            // Output is captured so tests can search Log for the plugin's messages, and Dispose
            // puts the saved writer back.
            Console.SetOut(log);
            Game = new GameObject("GameStateManager").AddComponent<GameStateManager>();
            made.Add(Game.gameObject);
            // Starts in the gameplay state, with the cursor locked and hidden; the panel tests
            // expect this state back after closing.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        public string Log { get { return log.ToString(); } }
        public string CfgPath { get { return Path.Combine(ConfigDir, JigglePlugin.Guid + ".cfg"); } }

        public Host Load()
        {
            Loader = new GameObject("BepInEx_Manager");
            // Finds the plugin type by its BepInPlugin attribute and adds it as a component, as
            // the loader does; First throws if no type carries the attribute.
            Loader.AddComponent(typeof(JigglePlugin).Assembly.GetTypes().First(t => Attribute.IsDefined(t, typeof(BepInPlugin))));
            return this;
        }

        public void Unload() { UnityEngine.Object.Destroy(Loader); }

        public Mindflayer Spawn(bool shoulders = true)
        {
            // Places each spawn 3 units along x per object already in made. The game state object
            // is already counted, so the first Mindflayer stands at x 3 and the next at x 6.
            Mindflayer mf = Mindflayer.Spawn(new Vector3(made.Count * 3f, 0f, 0f), shoulders);
            made.Add(mf.gameObject);
            return mf;
        }

        public void Frames(int n)
        {
            // Each frame advances a fixed 1/60 s, so 60 frames make one second of game time.
            for (int i = 0; i < n; i++) EngineHost.RunFrame(1f / 60f);
        }

        public void Key(string name)
        {
            // Fails the test if EngineHost rejects the key name; the frame that follows lets the
            // plugin see the press.
            Assert.True(EngineHost.PressKey(name));
            Frames(1);
        }

        public void Click(string word)
        {
            EngineHost.QueueClick(word);
            Frames(1);
            // The queued click takes effect during the next frame; the test then fails if
            // EngineHost reports that the action missed.
            Assert.False(EngineHost.GuiActionMissed);
        }

        public void Slide(string word, float value)
        {
            EngineHost.QueueSlide(word, value);
            Frames(1);
            Assert.False(EngineHost.GuiActionMissed);
        }

        // Moves and turns the enemy over n frames, returning the largest chest angle seen, or in
        // spine-only mode the largest spine.002 angle.
        public float Move(Mindflayer mf, Vector3 by, float degrees, int n)
        {
            float max = 0f;
            for (int i = 0; i < n; i++)
            {
                // Moves by 1/n of the offset and turns by degrees/n each frame; for example, 3
                // units over 10 frames is 0.3 per frame.
                mf.transform.position += by / n;
                mf.transform.rotation = Quaternion.AngleAxis(degrees / n, Vector3.up) * mf.transform.rotation;
                Frames(1);
                MindflayerJiggle j = mf.GetComponent<MindflayerJiggle>();
                // In spine-only mode bone 2's turn away from identity is measured; otherwise the
                // larger of the two chest debug angles is used.
                float now = j.IsFallback ? Quaternion.Angle(mf.smr.bones[2].localRotation, Quaternion.identity) : Math.Max(j.DebugAngleL, j.DebugAngleR);
                max = Math.Max(max, now);
            }
            return max;
        }

        public void Dispose()
        {
            // JigglePanel.Open is static, so a panel left open would otherwise carry over into the
            // next test.
            if (JigglePanel.Open) JigglePanel.Toggle();
            foreach (GameObject go in made) UnityEngine.Object.Destroy(go);
            if (Loader != null) Unload();
            Console.SetOut(console);
            // Deletes the folder recursively, including one passed in by the caller.
            if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
        }
    }
}
