using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Torvora.Toolkit.Tests
{
    /// <summary>Plays the stand-in game with the built plugin installed, as the README's start does: a whole script, or command by command.</summary>
    internal sealed class GameRun : IDisposable
    {
        internal static readonly string Root = FindRoot(), Plugin = Path.Combine(Root, "bin/Debug/net10.0/Torvora.Toolkit.dll");
        internal string Folder { get; } = Path.Combine(Path.GetTempPath(), "toolkit-test-" + Guid.NewGuid().ToString("N"));
        internal string Output { get; private set; } = "";
        private Process game;
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        private int sent;

        private static string FindRoot()
        {
            var dir = AppContext.BaseDirectory;
            while (!System.IO.File.Exists(Path.Combine(dir, "play"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        internal string File(string relative) => Path.Combine(Folder, relative);
        internal string Read(string relative) => System.IO.File.ReadAllText(File(relative));

        /// <summary>Starts the game on this run's folder; the output up to the first prompt is in Output.</summary>
        internal GameRun Start(params string[] args)
        {
            Directory.CreateDirectory(File("BepInEx/plugins"));
            System.IO.File.Copy(Plugin, File("BepInEx/plugins/Torvora.Toolkit.dll"), true);
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(Root, "stubs/Game/bin/Debug/net10.0/Game.dll"));
            foreach (var a in new[] { "--folder", Folder }) start.ArgumentList.Add(a);
            foreach (var a in args) start.ArgumentList.Add(a);
            game = Process.Start(start);
            game.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
            game.ErrorDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
            game.BeginOutputReadLine();
            game.BeginErrorReadLine();
            Output = Send("");
            return this;
        }

        /// <summary>Runs commands (one a line) and returns what they printed.</summary>
        internal string Send(string commands)
        {
            string marker = "--- done " + ++sent + " ---";
            game.StandardInput.Write(commands.Replace("\r", "") + "\necho " + marker + "\n");
            game.StandardInput.Flush();
            var text = new StringBuilder();
            for (string line; lines.TryTake(out line, 120000) && line != marker;)
                if (line != "> echo " + marker) text.AppendLine(line);
            Output += text;
            return text.ToString();
        }

        /// <summary>The number of the (k-th) control showing exactly this text on the screen now.</summary>
        internal int Control(string text, int k = 1)
        {
            var found = Regex.Matches(Send("screen"), @"\[(\d+)\] [(\[]" + Regex.Escape(text) + @"[)\]]");
            return found.Count >= k ? int.Parse(found[k - 1].Groups[1].Value) : throw new InvalidOperationException("no control " + text);
        }

        /// <summary>Starts the game with these rules already saved in settings.json (none with null), as an earlier Apply & save leaves them.</summary>
        internal GameRun StartWith(string settingsJson, params string[] args)
        {
            Directory.CreateDirectory(File("BepInEx/config/ElveDor"));
            if (settingsJson != null) System.IO.File.WriteAllText(File("BepInEx/config/ElveDor/settings.json"), settingsJson);
            return Start(args);
        }

        /// <summary>Sets the rule card with this label on the open menu page: a number through "Set custom value" and typing, any other value by its option button (On, Linear, Game default, Use parent rules, ...).</summary>
        internal void Rule(string label, string value)
        {
            bool number = value.All(char.IsDigit);
            string controls = RuleControls(label);
            if (number && controls.Contains("(Set custom value)")) { Send("click " + ControlIn(controls, @"\(Set custom value\)")); controls = RuleControls(label); }
            Send(number ? "type " + ControlIn(controls, @"\[\d*\]") + " " + value : "click " + ControlIn(controls, @"\(" + Regex.Escape(value) + @"\)"));
        }

        /// <summary>The controls line of the rule card whose label line is this label (maybe followed by "  Live: ...").</summary>
        private string RuleControls(string label)
        {
            string[] lines = Send("screen").Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            int at = Array.FindIndex(lines, l => l == label || l.StartsWith(label + "  "));
            return at >= 0 ? lines.Skip(at + 1).First(l => l.Contains("] (") || l.Contains("] [")) : throw new InvalidOperationException("no rule " + label);
        }

        private static string ControlIn(string controls, string pattern)
        {
            var found = Regex.Match(controls, @"\[(\d+)\] " + pattern);
            return found.Success ? found.Groups[1].Value : throw new InvalidOperationException("no control " + pattern + " in " + controls);
        }

        /// <summary>Plays a whole script to its end (the game quits after it).</summary>
        internal GameRun Play(string script, params string[] args)
        {
            Start(args);
            Send(script);
            Dispose();
            return this;
        }

        public void Dispose()
        {
            if (game == null) return;
            try { game.StandardInput.WriteLine("quit"); game.StandardInput.Close(); } catch (IOException) { }
            if (!game.WaitForExit(30000)) game.Kill();
            game.Dispose();
            game = null;
        }
    }
}
