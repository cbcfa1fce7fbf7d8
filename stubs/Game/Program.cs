// Stand-in for the game's executable: lays out the game folder, starts BepInEx, then plays from commands typed on stdin.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>Marks a static void X(string[] args) method as a typed command of the game executable.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class CommandAttribute : Attribute
{
    public string Name { get; }
    public string Help { get; }
    public CommandAttribute(string name, string help) { Name = name; Help = help; }
}

public static class Program
{
    private static readonly SortedDictionary<string, (MethodInfo Method, string Help)> commands = new SortedDictionary<string, (MethodInfo, string)>();
    private static bool quit;

    public static int Main(string[] args)
    {
        string folder = null;
        var mods = new List<string>();
        int seed = 1;
        bool usage = args.Length % 2 != 0;
        for (int i = 0; i + 1 < args.Length; i += 2)
            switch (args[i])
            {
                case "--folder": folder = args[i + 1]; break;
                case "--with-mod": mods.Add(args[i + 1]); break;
                case "--seed": seed = int.Parse(args[i + 1]); break;
                case "--name": PhotonNetwork.NickName = args[i + 1]; break;
                default: usage = true; break;
            }
        if (folder == null || usage) { Console.Error.WriteLine("usage: Game --folder <game folder> [--with-mod NAME]... [--seed N] [--name PLAYER]"); return 2; }
        BepInEx.Paths.SetGameFolder(folder);
        InstallMods(mods);
        CreateManagers();
        BepInEx.Bootstrap.Chainloader.Start();
        var game = typeof(Program).Assembly;
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => a == game || a.GetReferencedAssemblies().Any(n => n.Name == game.GetName().Name)))
            foreach (var method in assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)))
                if (method.GetCustomAttribute<CommandAttribute>() is CommandAttribute info) commands[info.Name] = (method, info.Help);
        Frames(1);
        RunManager.instance.Enter(RunManager.RunState.LobbyMenu, seed);
        Frames(1);
        string line;
        while (!quit && (line = Console.ReadLine()) != null)
        {
            string[] words = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            Console.WriteLine("> " + string.Join(" ", words));
            if (!Run(words[0].ToLowerInvariant(), words.Skip(1).ToArray())) Console.WriteLine("Unknown command: " + words[0] + " (try help)");
        }
        PhotonNetwork.LeaveRoom();
        return 0;
    }

    /// <summary>Runs a command by name; false when there is none. Errors are printed, not thrown.</summary>
    public static bool Run(string name, string[] args)
    {
        if (!commands.TryGetValue(name, out var command)) return false;
        try { command.Method.Invoke(null, new object[] { args }); }
        catch (TargetInvocationException e) { Console.WriteLine("Error: " + e.InnerException.Message); }
        return true;
    }

    /// <summary>
    /// Frames advance only when a command asks for them, so nothing in the game moves while Main
    /// waits for the next stdin line, unlike a Unity player, whose loop keeps running between
    /// inputs.
    /// </summary>
    public static void Frames(int count) { for (int i = 0; i < count; i++) EngineLoop.Frame(); }

    /// <summary>Copies the DLLs of each requested mod (mods/ next to Game.dll, one folder per mod) into BepInEx/plugins; removes those of the others.</summary>
    private static void InstallMods(List<string> wanted)
    {
        string root = Path.Combine(AppContext.BaseDirectory, "mods");
        if (Directory.Exists(root))
            foreach (string folder in Directory.GetDirectories(root).Where(f => !wanted.Contains(Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)))
                foreach (string dll in Directory.GetFiles(folder, "*.dll")) File.Delete(Path.Combine(BepInEx.Paths.PluginPath, Path.GetFileName(dll)));
        foreach (string mod in wanted)
        {
            string folder = Path.Combine(root, mod);
            string[] dlls = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.dll") : new string[0];
            foreach (string dll in dlls) File.Copy(dll, Path.Combine(BepInEx.Paths.PluginPath, Path.GetFileName(dll)), true);
            Console.WriteLine(dlls.Length == 0 ? "Mod not found: " + mod + " (no DLL in " + folder + ")" : "Mod installed: " + mod + " (" + string.Join(", ", dlls.Select(Path.GetFileName)) + ")");
        }
    }

    /// <summary>A manager of the whole session, kept outside every level scene.</summary>
    public static T Persistent<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        Object.DontDestroyOnLoad(go);
        return go.AddComponent<T>();
    }

    private static void CreateManagers()
    {
        Persistent<NetworkRunner>("Network");
        Persistent<NetworkSync>("Network Sync");
        Persistent<GameDirector>("Game Director");
        Persistent<RunManager>("Run Manager");
        Persistent<StatsManager>("Stats Manager");
        Persistent<PunManager>("Pun Manager");
        Persistent<RoundDirector>("Round Director");
        Persistent<InputManager>("Input Manager");
        Persistent<PlayerController>("Player Controller");
        Persistent<CurrencyUI>("Currency UI");
        Persistent<EnemyDirector>("Enemy Director");
        Persistent<ValuableDirector>("Valuable Director");
        MenuButton.Create();
    }

    [Command("help", "help — lists the commands")]
    private static void Help(string[] args) { foreach (var command in commands.Values) Console.WriteLine("  " + command.Help); }

    [Command("quit", "quit — leaves the game")]
    private static void Quit(string[] args) { quit = true; }

    [Command("screen", "screen — the last OnGUI pass, with numbered controls")]
    private static void PrintScreen(string[] args) { Console.WriteLine(TextGui.Screen); }

    [Command("cursor", "cursor — the mouse cursor's lock state and whether the system cursor is shown")]
    private static void PrintCursor(string[] args) { Console.WriteLine("Cursor: " + Cursor.lockState + ", " + (Cursor.visible ? "shown" : "hidden")); }

    [Command("log", "log [n] — the last n lines (20) of this run's BepInEx/LogOutput.log")]
    private static void PrintLog(string[] args)
    {
        using var reader = new StreamReader(new FileStream(Path.Combine(BepInEx.Paths.BepInExRootPath, "LogOutput.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        string[] lines = reader.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToArray();
        foreach (string l in lines.Skip(Math.Max(0, lines.Length - (args.Length > 0 ? int.Parse(args[0]) : 20)))) Console.WriteLine(l);
    }

    [Command("key", "key <KeyCode> — presses a key for one frame (key F7)")]
    private static void Key(string[] args) { Input.PressKey(Enum.Parse<KeyCode>(args[0], true)); Frames(1); }

    [Command("click", "click <n>|<text>[@k] — clicks control n of the screen, or the (k-th) button or toggle showing that text")]
    private static void Click(string[] args)
    {
        string text = string.Join(" ", args);
        int at = text.LastIndexOf('@'), k = 1;
        if (at > 0 && int.TryParse(text.Substring(at + 1), out k)) text = text.Substring(0, at); else k = 1;
        var found = System.Text.RegularExpressions.Regex.Matches(TextGui.Screen, @"\[(\d+)\] (\(" + System.Text.RegularExpressions.Regex.Escape(text) + @"\)|\[[ x]\] " + System.Text.RegularExpressions.Regex.Escape(text) + "(?=  |$))", System.Text.RegularExpressions.RegexOptions.Multiline);
        int n = int.TryParse(text, out int number) ? number : found.Count >= k ? int.Parse(found[k - 1].Groups[1].Value) : 0;
        if (n == 0) { Console.WriteLine("Screen: no control (" + text + ")" + (k > 1 ? " @" + k : "")); return; }
        GuiInput(() => TextGui.Click(n));
    }

    [Command("echo", "echo <text> — prints the text")]
    private static void Echo(string[] args) { Console.WriteLine(string.Join(" ", args)); }

    [Command("type", "type <n> <text> — types text into control n of the screen")]
    private static void TypeText(string[] args) { GuiInput(() => TextGui.Type(int.Parse(args[0]), string.Join(" ", args.Skip(1)))); }

    /// <summary>Queues the input, runs 2 frames and tells when the screen dropped it.</summary>
    private static void GuiInput(Action queue)
    {
        string before = TextGui.LastError;
        queue();
        Frames(2);
        if (TextGui.LastError != before) Console.WriteLine("Screen: " + TextGui.LastError);
    }

    [Command("mouse", "mouse <button> down|up — holds or releases a mouse button")]
    private static void Mouse(string[] args) { Input.SetMouseButton(int.Parse(args[0]), args[1] == "down"); Frames(1); }

    [Command("wait", "wait <seconds> — runs the game that long (0.05 s a frame)")]
    private static void Wait(string[] args) { EngineLoop.RunSeconds(float.Parse(args[0], CultureInfo.InvariantCulture)); }

    [Command("frames", "frames <n> — runs n frames")]
    private static void RunFrames(string[] args) { Frames(int.Parse(args[0])); }
}

/// <summary>Lets Photon deliver what arrived, once per frame.</summary>
public class NetworkRunner : MonoBehaviour
{
    private void Update() { PhotonNetwork.Service(); }
}
