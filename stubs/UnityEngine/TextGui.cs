// Stand-in for Unity's GUI renderer and mouse/keyboard input to it: a text screen of the last Repaint pass with numbered controls the host clicks or types into.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Each frame the OnGUI passes run twice: Layout, then Repaint. Controls are numbered 1.. in draw
    /// order in both passes, so the numbers match. The host's queued inputs are taken one per frame,
    /// oldest first, in the Layout pass by the control with that number, so the code behind a clicked
    /// button runs exactly once; the Repaint pass after it records the new state as Screen.
    /// </summary>
    public static class TextGui
    {
        internal sealed class QueuedInput { internal int control; internal string text; internal int missed; }
        private sealed class Group { internal bool horizontal; internal readonly List<string> items = new List<string>(); internal float? labelY; }

        private static readonly List<QueuedInput> queue = new List<QueuedInput>();
        private static readonly Stack<Group> groups = new Stack<Group>();
        private static QueuedInput due;
        private static bool recording;
        private static int controls;

        /// <summary>The text of the last Repaint pass; a button drawn in a bold style (the selected choice) ends in "*": [n] (text)*.</summary>
        public static string Screen { get; private set; } = "";
        /// <summary>Why the last dropped input was dropped, or null.</summary>
        public static string LastError { get; private set; }

        /// <summary>Clicks control n (a button or a toggle) in the next pass that draws it.</summary>
        public static void Click(int n) => queue.Add(new QueuedInput { control = n });
        /// <summary>Types into control n: a text field returns the text, a slider the number, a toggle flips.</summary>
        public static void Type(int n, string text) => queue.Add(new QueuedInput { control = n, text = text ?? "" });

        /// <summary>Runs the frame's OnGUI calls for Layout, then for Repaint, after LateUpdate.</summary>
        internal static void Pass(Action draw)
        {
            due = queue.FirstOrDefault();
            Run(EventType.Layout, draw);
            if (due != null && ++due.missed >= 2) Drop(due, "control " + due.control + " was not drawn for 2 frames");
            due = null;
            Run(EventType.Repaint, draw);
            Event.current = null;
        }

        private static void Run(EventType type, Action draw)
        {
            Event.current = new Event { type = type, mousePosition = new Vector2(Input.mousePosition.x, UnityEngine.Screen.height - Input.mousePosition.y) };
            GUI.Reset();
            recording = type == EventType.Repaint;
            controls = 0;
            groups.Clear();
            groups.Push(new Group());
            draw();
            EndTo(1);
            if (recording) Screen = string.Join("\n", groups.Pop().items);
        }

        private static void Drop(QueuedInput input, string reason)
        {
            queue.Remove(input);
            LastError = "input for control " + input.control + " dropped: " + reason;
        }

        /// <summary>Numbers a control and records it; returns the queued input it takes in this pass, or null.</summary>
        internal static QueuedInput Control(string shown)
        {
            int n = ++controls;
            Emit("[" + n + "] " + shown + (GUI.enabled ? "" : " (disabled)"));
            if (due == null || due.control != n) return null;
            QueuedInput input = due;
            due = null;
            if (!GUI.enabled) { Drop(input, "it is disabled"); return null; }
            queue.Remove(input);
            return input;
        }

        /// <summary>False, with a note, when the control cannot take this kind of input.</summary>
        internal static bool Accept(QueuedInput input, bool fits, string reason)
        {
            if (!fits) LastError = "input for control " + input.control + " dropped: " + reason;
            return fits;
        }

        /// <summary>Adds a text item to the open group; labels drawn at the same height (GUI.Label) share a line.</summary>
        internal static void Emit(string text, float? y = null)
        {
            if (!recording || string.IsNullOrEmpty(text)) return;
            Group group = groups.Peek();
            if (y != null && group.labelY == y && group.items.Count > 0) group.items[group.items.Count - 1] += "  " + text;
            else group.items.Add(text);
            group.labelY = y;
        }

        /// <summary>Opens a group and returns the depth to close back to.</summary>
        internal static int Begin(bool horizontal)
        {
            groups.Push(new Group { horizontal = horizontal });
            return groups.Count - 1;
        }

        /// <summary>A horizontal group of single lines becomes one line; otherwise its items stay one a line.</summary>
        internal static void End()
        {
            if (groups.Count < 2) return;
            Group group = groups.Pop();
            if (group.items.Count == 0) return;
            bool oneLine = group.horizontal && !group.items.Any(i => i.Contains('\n'));
            Emit(string.Join(oneLine ? "  " : "\n", group.items));
        }

        internal static void EndTo(int depth) { while (groups.Count > depth) End(); }
    }
}
