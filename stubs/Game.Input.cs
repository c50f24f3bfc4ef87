// Stand-in for the game's input (Valheim's ZInput): named buttons and keys the host presses and
// releases between frames, read by frame; the game's actions (JoyUse, JoySit, ...) sit on the pad's
// buttons by the gamepad layout, so pressing a pad button presses the actions bound to it.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Press and Release only queue a change. Engine.FrameStarted runs NextFrame, which applies each
/// change to the named button and to every action bound to it, and stamps the frame. GetButtonDown
/// and GetButtonUp are true only on that frame, unless ResetButtonStatus was called in it.
/// UpdateGamepadInputLayout rebuilds the bindings from the layout table.
/// </summary>
public enum InputLayout { Default, Alternative1, Alternative2 }

public class ZInput
{
    class Button { public bool m_down; public int m_pressedFrame = -1, m_releasedFrame = -1, m_resetFrame = -1; public float m_pressedTime; }

    public static InputLayout InputLayout = InputLayout.Default;
    public static bool m_gamepadActive;

    static readonly Dictionary<string, Button> s_buttons = new Dictionary<string, Button>();
    static readonly List<(string name, bool down)> s_pending = new List<(string, bool)>();
    static Dictionary<string, string> s_bindings = new Dictionary<string, string>();

    // action -> pad button, per layout
    const string Shared = "JoyUse=JoyButtonX,JoyInventory=JoyButtonY,JoySecondaryAttack=JoyRBumper,JoyCrouch=JoyLStick,JoyHide=JoyRStick,JoySit=JoyDPadDown";
    static readonly Dictionary<InputLayout, string> Layouts = new Dictionary<InputLayout, string>
    {
        { InputLayout.Default, Shared + ",JoyBlock=JoyLTrigger,JoyBuildMenu=JoyButtonX,JoyGP=JoyDPadDown" },
        { InputLayout.Alternative1, Shared + ",JoyBlock=JoyLBumper,JoyBuildMenu=JoyButtonB" },
        { InputLayout.Alternative2, Shared + ",JoyBlock=JoyLTrigger,JoyBuildMenu=JoyButtonB" },
    };

    static ZInput() => Engine.FrameStarted += NextFrame;

    // A new game: nothing held, the layout's bindings in place.
    public static void Initialize()
    {
        s_buttons.Clear();
        s_pending.Clear();
        UpdateGamepadInputLayout();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UpdateGamepadInputLayout() =>
        s_bindings = Layouts[InputLayout].Split(',').Select(b => b.Split('=')).ToDictionary(b => b[0], b => b[1]);

    public static string GetBoundButton(string name) => s_bindings.TryGetValue(name, out var button) ? button : name;

    public static void Press(string name) => s_pending.Add((name, true));
    public static void Release(string name) => s_pending.Add((name, false));

    static void NextFrame()
    {
        foreach (var (name, down) in s_pending)
            foreach (var n in s_bindings.Where(b => b.Value == name).Select(b => b.Key).Prepend(name))
            {
                var b = State(n);
                if (b.m_down == down) continue;
                b.m_down = down;
                if (down) { b.m_pressedFrame = Time.frameCount; b.m_pressedTime = Time.time; }
                else b.m_releasedFrame = Time.frameCount;
            }
        s_pending.Clear();
    }

    static Button State(string name) => s_buttons.TryGetValue(name, out var b) ? b : s_buttons[name] = new Button();

    public static bool IsGamepadActive() => m_gamepadActive;
    public static bool GetButton(string name) => State(name).m_down;
    public static bool GetButtonDown(string name) { var b = State(name); return b.m_pressedFrame == Time.frameCount && b.m_resetFrame != Time.frameCount; }
    public static bool GetButtonUp(string name) { var b = State(name); return b.m_releasedFrame == Time.frameCount && b.m_resetFrame != Time.frameCount; }
    public static float GetButtonLastPressedTimer(string name) => Time.time - State(name).m_pressedTime;
    public static void ResetButtonStatus(string name) => State(name).m_resetFrame = Time.frameCount;
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => GetButtonDown(key.ToString());
}
