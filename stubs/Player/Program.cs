// Stand-in for the Unity player: builds the startup scene (Scene.cs) and runs the frame loop.
//   Player [--service URL] [--assets URL] [--relay HOST:PORT] [--platform NAME] [--data DIR]
//          [--offline-start] [--dev-build] [--frames N] [--fps N] [--print] [--script FILE] [--at FRAME:ACTION:ARG]...
//          [launcher arguments, e.g. standalone atmo://...]
// ACTION is click (a control by its text, once its centre lies on the screen and within its scroll view; the rest
// of the script waits for it), clickat (a point "X,Y" in GUI space, for a control
// without text), type (text into the next text field; ARG may be "label=text"), key (a KeyCode
// name; Mouse0..2 hold a mouse button), move (the mouse to a point "X,Y" without a click: a drag
// with key:Mouse0 on the same frames), wheel (turns the mouse wheel by ARG notches, up > 0), wait
// (hold the rest of the script until the screen shows the text, or with "!TEXT" until
// it no longer does; later frames count from then, and the run lasts as much longer, up to 3000 frames) or print (the screen's
// texts, each with the point "@X,Y" where it is drawn). Other arguments are left for the game, which reads
// the launcher's arguments from the command line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        SceneSettings settings = new SceneSettings();
        int frames = 3600, fps = 60;
        bool print = false;
        List<string> script = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--service": settings.ServiceURL = args[++i]; break;
                case "--assets": settings.AssetsURL = args[++i]; break;
                case "--relay": settings.RelayAddress = args[++i]; break;
                case "--platform": settings.Platform = (RuntimePlatform)Enum.Parse(typeof(RuntimePlatform), args[++i]); break;
                case "--data": settings.DataPath = args[++i]; break;
                case "--offline-start": settings.LiveLogin = false; break;
                case "--dev-build": settings.DevBuild = true; break;
                case "--frames": frames = int.Parse(args[++i]); break;
                case "--fps": fps = int.Parse(args[++i]); break;
                case "--print": print = true; break;
                case "--script": script.AddRange(File.ReadAllLines(args[++i])); break;
                case "--at": script.Add(args[++i]); break;
            }
        }
        Scene.Build(settings);
        Run(frames, fps, Parse(script), print ? Console.Out : null);
        return 0;
    }

    public class Step { public int Frame; public string Action, Arg; }

    public static List<Step> Parse(IEnumerable<string> lines)
    {
        List<Step> steps = new List<Step>();
        foreach (string line in lines)
        {
            if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
            string[] p = line.Split(new[] { ':' }, 3);
            steps.Add(new Step { Frame = int.Parse(p[0]), Action = p[1].Trim(), Arg = p.Length > 2 ? p[2] : "" });
        }
        steps.Sort((a, b) => a.Frame.CompareTo(b.Frame));
        return steps;
    }

    /// Runs the frame loop for the given number of frames or until Application.Quit; feeds the
    /// scripted input at its frames and prints what the screen shows whenever it changes.
    public static void Run(int frames, int fps, List<Step> steps, TextWriter output)
    {
        string shown = null;
        int next = 0, held = 0;
        bool clicking = false;
        for (int frame = 0; frame < frames && !EngineHost.QuitRequested; frame++)
        {
            for (; next < steps.Count && steps[next].Frame + held <= frame; next++)
            {
                // a click by text holds the rest of the script, as a wait does, until its control is clicked
                if ((clicking && EngineHost.ClickPending) || (steps[next].Action == "wait" && !Shows(steps[next].Arg))) { held++; if (held < 3000) frames++; break; }
                clicking = steps[next].Action == "click";
                Feed(steps[next], output);
            }
            EngineHost.Frame();
            if (output != null)
            {
                string screen = string.Join(" | ", EngineHost.ScreenText);
                if (screen != shown) output.WriteLine("[frame " + frame + "] " + screen);
                shown = screen;
            }
            if (fps > 0) Thread.Sleep(1000 / fps);
        }
    }

    static bool Shows(string text)
    {
        bool not = text.StartsWith("!");
        if (not) text = text.Substring(1);
        return EngineHost.ScreenText.Exists(t => t != null && t.Contains(text)) != not;
    }

    // A GUI-space point "X,Y".
    static Vector2 Point(string arg)
    {
        string[] xy = arg.Split(',');
        return new Vector2(float.Parse(xy[0], System.Globalization.CultureInfo.InvariantCulture), float.Parse(xy[1], System.Globalization.CultureInfo.InvariantCulture));
    }

    static void Feed(Step step, TextWriter output)
    {
        switch (step.Action)
        {
            case "click": EngineHost.Click(step.Arg); break;
            case "clickat": EngineHost.MouseClickAt(Point(step.Arg)); break;
            case "move": EngineHost.MoveMouse(Point(step.Arg)); break;
            case "wheel": EngineHost.TurnWheel(float.Parse(step.Arg, System.Globalization.CultureInfo.InvariantCulture)); break;
            case "key": EngineHost.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), step.Arg)); break;
            case "type":
                int eq = step.Arg.IndexOf('=');
                if (eq > 0) EngineHost.TypeText(step.Arg.Substring(0, eq), step.Arg.Substring(eq + 1));
                else EngineHost.TypeText(step.Arg);
                break;
            case "print":
                if (output != null) output.WriteLine("[screen] " + string.Join(" | ", EngineHost.ScreenPlaces.ConvertAll(p => p.Key + " @"
                    + p.Value.x.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + p.Value.y.ToString(System.Globalization.CultureInfo.InvariantCulture))));
                break;
        }
    }
}
