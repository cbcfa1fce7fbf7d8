// Stand-in for the game's input: InputManager (bound keys, axes and vectors from Unity's Input), a player controller that reacts to it, and the game's menu button.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public enum InputKey { Jump, Crouch, Sprint, Interact, Push, Pull, Inventory1, Map, Menu, Chat, Confirm }

/// <summary>Answers the game's input queries from Unity's Input through the key bindings; "raw" parameters are kept for the game's signatures.</summary>
[DefaultExecutionOrder(-100)]
public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    public static readonly Dictionary<InputKey, KeyCode> bindings = new Dictionary<InputKey, KeyCode>
    {
        [InputKey.Jump] = KeyCode.Space, [InputKey.Crouch] = KeyCode.LeftControl, [InputKey.Sprint] = KeyCode.LeftShift, [InputKey.Interact] = KeyCode.E,
        [InputKey.Push] = KeyCode.R, [InputKey.Pull] = KeyCode.F, [InputKey.Inventory1] = KeyCode.Alpha1, [InputKey.Map] = KeyCode.Tab,
        [InputKey.Menu] = KeyCode.Escape, [InputKey.Chat] = KeyCode.T, [InputKey.Confirm] = KeyCode.Return,
    };
    private void Awake() { instance = this; }

    private static float Axis(KeyCode positive, KeyCode negative) => (Input.GetKey(positive) ? 1f : 0f) - (Input.GetKey(negative) ? 1f : 0f);

    [MethodImpl(MethodImplOptions.NoInlining)] public bool KeyDown(InputKey key, bool raw) => Input.GetKeyDown(bindings[key]);
    [MethodImpl(MethodImplOptions.NoInlining)] public bool KeyUp(InputKey key, bool raw) => Input.GetKeyUp(bindings[key]);
    [MethodImpl(MethodImplOptions.NoInlining)] public bool KeyHold(InputKey key, bool raw) => Input.GetKey(bindings[key]);
    [MethodImpl(MethodImplOptions.NoInlining)] public bool IsUIClickFromMouseThisFrame() => Input.GetMouseButtonDown(0);
    [MethodImpl(MethodImplOptions.NoInlining)] public bool IsUIClickFromKeyboardThisFrame() => Input.GetKeyDown(bindings[InputKey.Confirm]);
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetMovementX(bool raw) => Axis(KeyCode.D, KeyCode.A);
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetMovementY(bool raw) => Axis(KeyCode.W, KeyCode.S);
    /// <summary>The stand-in's Input has no scroll wheel and no pointing device, so the wheel and the mouse never move.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetScrollY(bool raw) => 0f;
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetMouseX() => 0f;
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetMouseY() => 0f;
    [MethodImpl(MethodImplOptions.NoInlining)] public float KeyPullAndPush() => Axis(bindings[InputKey.Push], bindings[InputKey.Pull]);
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetUINavigateMovementX() => Axis(KeyCode.RightArrow, KeyCode.LeftArrow);
    [MethodImpl(MethodImplOptions.NoInlining)] public Vector2 GetMovement() => new Vector2(Axis(KeyCode.D, KeyCode.A), Axis(KeyCode.W, KeyCode.S));
    [MethodImpl(MethodImplOptions.NoInlining)] public Vector2 GetUINavigate() => new Vector2(Axis(KeyCode.RightArrow, KeyCode.LeftArrow), Axis(KeyCode.UpArrow, KeyCode.DownArrow));
    [MethodImpl(MethodImplOptions.NoInlining)] public Vector2 GetMenuMouseDelta() => Vector2.zero;
}

/// <summary>The local player's controls: asks InputManager each frame and says what the game does.</summary>
public class PlayerController : MonoBehaviour
{
    private void Update()
    {
        var input = InputManager.instance;
        foreach (InputKey key in Enum.GetValues(typeof(InputKey))) if (input.KeyDown(key, false)) Console.WriteLine("Game: " + key.ToString().ToLowerInvariant());
        Vector2 move = input.GetMovement();
        if (move != Vector2.zero) Console.WriteLine("Game: move " + move);
        Vector2 navigate = input.GetUINavigate();
        if (navigate != Vector2.zero) Console.WriteLine("Game: UI navigate " + navigate);
        if (SemiFunc.InputUIClick()) Console.WriteLine("Game: UI click");
    }
}

/// <summary>A button of the game's own menu, pressed through the event system's input module.</summary>
public class MenuButton : MonoBehaviour
{
    public string buttonText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelect() { Console.WriteLine("Game UI: " + buttonText + " selected"); }

    public static void Create()
    {
        var events = new GameObject("EventSystem");
        Object.DontDestroyOnLoad(events);
        events.AddComponent<StandaloneInputModule>();
        var go = new GameObject("Menu Button");
        Object.DontDestroyOnLoad(go);
        var menu = go.AddComponent<MenuButton>();
        menu.buttonText = "Start game";
        // Unity's Button.onClick is a UnityEvent that takes handlers through AddListener, but the
        // Button used here takes its handler by plain assignment.
        go.AddComponent<Button>().onClick = menu.OnSelect;
    }
}

public static class InputCommands
{
    private static readonly Dictionary<string, KeyCode> moves = new Dictionary<string, KeyCode> { ["forward"] = KeyCode.W, ["back"] = KeyCode.S, ["left"] = KeyCode.A, ["right"] = KeyCode.D };

    [Command("gamekey", "gamekey <key> — presses a game key for one frame: jump crouch sprint interact push pull inventory1 map menu chat confirm, or forward back left right")]
    private static void GameKey(string[] args)
    {
        // Unity's Input only reads the devices and gives no way to press a key from code, but the
        // Input used here lets this command press one that the next frame then sees.
        if (moves.TryGetValue(args[0].ToLowerInvariant(), out KeyCode move)) Input.PressKey(move);
        else Input.PressKey(InputManager.bindings[(InputKey)Enum.Parse(typeof(InputKey), args[0], true)]);
        Program.Frames(1);
    }

    [Command("uiclick", "uiclick — clicks the game's own menu button (through the UI input module)")]
    private static void UiClick(string[] args)
    {
        // Unity's StandaloneInputModule has no call that queues a click on a given button, but
        // here one is queued and the following frame delivers it.
        StandaloneInputModule.QueueClick(Object.FindObjectOfType<MenuButton>().GetComponent<Button>());
        Program.Frames(1);
    }
}
