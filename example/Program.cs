// The example (the start), not part of the game: it does Unity's part of running the build. It
// starts play in MainMenu (or the scene --scene names), applies --set edits to each scene as it
// loads, and turns typed commands into keys, mouse moves and clicks, printing the game's log.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public static class Program
{
    private const string Usage =
        "commands: wait SECONDS | hold KEY | release KEY | press KEY | look DX DY | click LABEL | slide LABEL VALUE | " +
        "toggle LABEL on|off | screen | show NAME | add OBJECT COMPONENT | set COMPONENT.FIELD VALUE | quit";

    public static int Main(string[] args)
    {
        string scene = Scenes.MainMenu;
        var settings = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--scene" && i + 1 < args.Length) scene = args[++i];
            else if (args[i] == "--set" && i + 1 < args.Length) settings.Add(args[++i]);
            else
            {
                Console.Error.WriteLine("usage: example [--scene NAME] [--set COMPONENT.FIELD=VALUE]...\n" + Usage);
                return 2;
            }
        }
        Scenes.Play(scene, settings.ToArray());
        // The first frame, as the player shows it before anything is typed.
        Host.Frame();
        string line;
        while (!Host.QuitCalled && (line = Console.ReadLine()) != null)
        {
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            line = line.Trim();
            if (line.Length == 0) continue;
            if (line == "quit") break;
            try
            {
                Run(line);
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
            {
                Console.WriteLine($"> {e.Message}");
            }
        }
        if (Host.QuitCalled) Console.WriteLine("> Application.Quit was called.");
        return 0;
    }

    private static void Run(string line)
    {
        int space = line.IndexOf(' ');
        string command = space < 0 ? line : line.Substring(0, space);
        string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
        // The last word is the value for commands whose label may hold spaces.
        int last = rest.LastIndexOf(' ');
        string head = last < 0 ? rest : rest.Substring(0, last).Trim();
        string tail = last < 0 ? "" : rest.Substring(last + 1);
        switch (command)
        {
            case "wait": Host.Run(Number(rest)); break;
            case "hold": Host.Hold(rest); break;
            case "release": Host.Release(rest); break;
            case "press": Host.Press(rest); break;
            case "look": Host.Look(Number(head), Number(tail)); break;
            case "click": Say(Host.Click(rest), $"clicked {rest}", $"no button '{rest}' can be clicked"); break;
            case "slide": Say(Host.Slide(head, Number(tail)), $"{head} = {tail}", $"no slider '{head}'"); break;
            case "toggle": Say(Host.SetToggle(head, tail == "on"), $"{head} {tail}", $"no toggle '{head}'"); break;
            case "screen": foreach (var text in Host.ScreenLines()) Console.WriteLine("| " + text.Replace("\n", "\n| ")); break;
            case "show": Console.WriteLine(Host.Describe(rest)); break;
            case "add": Add(head, tail); break;
            case "set": Set(rest); break;
            default: Console.WriteLine("> " + Usage); break;
        }
    }

    private static void Add(string objectName, string component)
    {
        var found = Host.Find(objectName);
        if (found.Count == 0) throw new ArgumentException($"No object named '{objectName}'.");
        found[0].AddComponent(Inspector.ComponentType(component));
        Console.WriteLine($"> added {component} to {objectName}");
    }

    private static void Set(string text)
    {
        // The path is one word; the value is the rest, so a text value may hold spaces.
        int space = text.IndexOf(' ');
        if (space < 0) throw new ArgumentException("set COMPONENT.FIELD VALUE");
        Inspector.Set(text.Substring(0, space), text.Substring(space + 1).Trim());
        Console.WriteLine($"> {text.Substring(0, space)} = {text.Substring(space + 1).Trim()}");
    }

    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static void Say(bool done, string yes, string no) => Console.WriteLine("> " + (done ? yes : no));
}
