// The host: loads the plugin as the mod loader does and plays a scene as the game does, one
// typed command a line, on the engine stand-in in stubs/.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using UKMindflayerJiggle;
using UnityEngine;

public static class Program
{
    /// <summary>
    /// One simulated frame lasts a sixtieth of a second; every frame the host runs, whatever the
    /// command, advances by this fixed step.
    /// </summary>
    private const float Frame = 1f / 60f;
    private const string Help = "commands: spawn [noshoulders], frames N, move X Y Z [N], turn DEGREES [N], hit X Y Z [FX FY FZ], "
        + "teleport, teleportto X Y Z, key NAME, click WORD, slide WORD VALUE, screen, state, kill, quit";

    /// <summary>
    /// Spawn order is kept for good. Kill does not remove an entry, so destroyed ones stay here and
    /// every reader skips those that compare equal to null.
    /// </summary>
    private static readonly List<Mindflayer> spawned = new List<Mindflayer>();

    public static void Main()
    {
        // Parsing and printing must not depend on the machine's locale; under a comma-decimal
        // culture "1.5" would not parse. This line covers threads made later and the next line
        // covers the current thread.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

        // The loader's part: its own object, holding the plugin found by its attribute.
        GameObject loader = new GameObject("BepInEx_Manager");
        // The plugin is found the way a loader finds it: the first type in its assembly with the
        // BepInPlugin attribute. First throws if there is none.
        Type plugin = typeof(JigglePlugin).Assembly.GetTypes().First(t => Attribute.IsDefined(t, typeof(BepInPlugin)));
        // Adding the component constructs the plugin, and its BaseUnityPlugin constructor reads
        // that attribute to name the logger and open the config file.
        loader.AddComponent(plugin);

        // The game's part: its state manager, and the cursor locked and hidden in play.
        GameStateManager game = new GameObject("GameStateManager").AddComponent<GameStateManager>();
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            if (w[0] == "quit") break;
            try
            {
                // A missing word (an index past the end) or a word that is not a number prints the
                // help, and the loop goes on; any other exception ends the program.
                Run(w, game);
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
            {
                Console.WriteLine(Help);
            }
        }
        // Reached on quit or at end of input; destroying the loader's object stands for the loader
        // unloading the plugin.
        UnityEngine.Object.Destroy(loader);
        Console.WriteLine("plugin unloaded");
    }

    private static void Run(string[] w, GameStateManager game)
    {
        // Taken before the switch because spawn places each new Mindflayer 3 units along x from
        // the latest one still alive. Spawns go to (0,0,0), (3,0,0) and (6,0,0); after kill
        // destroys the third, the next spawn goes to (6,0,0) again.
        Mindflayer last = spawned.LastOrDefault(m => m != null);
        switch (w[0])
        {
            case "spawn":
                Vector3 at = last != null ? last.transform.position + new Vector3(3f, 0f, 0f) : Vector3.zero;
                spawned.Add(Mindflayer.Spawn(at, w.Length < 2 || w[1] != "noshoulders"));
                // The number is the list's count, destroyed entries included, so after a kill it
                // can differ from the numbering that state prints.
                Console.WriteLine(string.Format("Mindflayer {0} spawned at {1}", spawned.Count, at));
                return;
            case "frames":
                Frames(Int(w, 1, 1));
                return;
            case "key":
                // The press is only queued; one frame is run so the plugin sees it.
                if (!EngineHost.PressKey(w[1])) Console.WriteLine("no key named " + w[1]);
                Frames(1);
                return;
            case "click":
            case "slide":
                if (w[0] == "click") EngineHost.QueueClick(w[1]);
                else EngineHost.QueueSlide(w[1], Float(w[2]));
                Frames(1);
                // Whether the click or slide found its control is known only once the frame has
                // run.
                if (EngineHost.GuiActionMissed) Console.WriteLine("no panel control holds " + w[1]);
                return;
            case "screen":
                Console.Write(EngineHost.Screen ?? "panel closed\n");
                Console.WriteLine(string.Format("cursor: {0}, visible {1}; PlayerInputLocked {2}", Cursor.lockState, Cursor.visible, game.PlayerInputLocked));
                return;
            case "state":
                int n = 0;
                foreach (Mindflayer m in spawned) if (m != null) State(++n, m);
                if (n == 0) Console.WriteLine("no Mindflayer");
                return;
        }

        if (last == null)
        {
            Console.WriteLine(w[0] == "move" || w[0] == "turn" || w[0] == "hit" || w[0].StartsWith("teleport") || w[0] == "kill" ? "no Mindflayer: spawn one first" : Help);
            return;
        }
        switch (w[0])
        {
            case "move":
            case "turn":
                // A move or turn is spread over several frames, 10 unless a count follows. "move 3
                // 0 0" shifts 0.3 along x each frame for 10 frames; "turn 90 3" turns 30 degrees
                // about world up each frame for 3 frames.
                int steps = Int(w, w[0] == "move" ? 4 : 2, 10);
                Vector3 d = w[0] == "move" ? new Vector3(Float(w[1]), Float(w[2]), Float(w[3])) / steps : Vector3.zero;
                Quaternion r = Quaternion.AngleAxis(w[0] == "turn" ? Float(w[1]) / steps : 0f, Vector3.up);
                for (int i = 0; i < steps; i++)
                {
                    last.transform.position += d;
                    last.transform.rotation = r * last.transform.rotation;
                    Frames(1);
                }
                return;
            case "hit":
                // The player's shot is one of the actions the game holds back while input is locked.
                if (game.PlayerInputLocked)
                {
                    Console.WriteLine("hit refused: player input is locked");
                    return;
                }
                // The force is optional and stays zero unless all three of its words are given
                // after the three words of the hit point.
                Vector3 force = w.Length >= 7 ? new Vector3(Float(w[4]), Float(w[5]), Float(w[6])) : Vector3.zero;
                last.GetComponent<EnemyIdentifier>().DeliverDamage(last.gameObject, force, new Vector3(Float(w[1]), Float(w[2]), Float(w[3])), 1f);
                Frames(1);
                return;
            case "teleport":
                last.Teleport();
                Frames(1);
                return;
            case "teleportto":
                last.TeleportTo(new Vector3(Float(w[1]), Float(w[2]), Float(w[3])));
                Frames(1);
                return;
            case "kill":
                UnityEngine.Object.Destroy(last.gameObject);
                Console.WriteLine("Mindflayer destroyed");
                return;
        }
        Console.WriteLine(Help);
    }

    private static void Frames(int count)
    {
        for (int i = 0; i < count; i++) EngineHost.RunFrame(Frame);
    }

    private static void State(int n, Mindflayer m)
    {
        MindflayerJiggle j = m.GetComponent<MindflayerJiggle>();
        // The bone is looked up by name among the renderer's bones and printed as "-" when absent,
        // so it shows even without the jiggle component.
        Transform spine2 = m.smr.bones.FirstOrDefault(b => b.name == "spine.002");
        string rot = spine2 != null ? spine2.localRotation.ToString() : "-";
        if (j == null)
        {
            Console.WriteLine(string.Format("Mindflayer {0} at {1}: no jiggle; spine.002 {2}", n, m.transform.position, rot));
            return;
        }
        string mode = j.IsReady ? "mesh" : (j.IsFallback ? "fallback" : "not set up");
        Console.WriteLine(string.Format("Mindflayer {0} at {1}: {2} mode, L={3:F1} R={4:F1} deg, bones={5} bindposes={6} newWeightVerts={7}, last bones {8}; spine.002 {9}",
            n, m.transform.position, mode, j.DebugAngleL, j.DebugAngleR, j.DebugBoneCount, j.DebugBindposeCount, j.DebugNewWeightVerts, j.DebugBoneNames, rot));
    }

    private static float Float(string s)
    {
        return float.Parse(s, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// An absent word gives the fallback; a word that is not a whole number throws FormatException,
    /// which Main answers with the help.
    /// </summary>
    private static int Int(string[] w, int index, int fallback)
    {
        return w.Length > index ? int.Parse(w[index], CultureInfo.InvariantCulture) : fallback;
    }
}
