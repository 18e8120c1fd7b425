// Stand-in for the game's buttons, and for the test lab's input injector that the mod's test
// hooks look up by name: a button is held, or pressed for a number of frames from the next one.
using System.Collections.Generic;
using UnityEngine;

public static class GameButtons
{
    private static readonly HashSet<string> Held = new HashSet<string>();
    private static readonly Dictionary<string, (int From, int Frames)> Presses = new Dictionary<string, (int, int)>();

    public static void Hold(string button, bool down)
    {
        if (down) Held.Add(button);
        else Held.Remove(button);
    }

    public static void Press(string button, int frames) => Presses[button] = (Time.frameCount + 1, frames);

    public static bool GetButton(string button) =>
        Held.Contains(button) || (Presses.TryGetValue(button, out var p) && Time.frameCount >= p.From && Time.frameCount < p.From + p.Frames);

    public static bool GetButtonDown(string button) => Presses.TryGetValue(button, out var p) && Time.frameCount == p.From;
}

namespace DrakesTestLab.Automation
{
    public static class InputInjector
    {
        public static void PressButton(string button, int frames) => GameButtons.Press(button, frames);
    }
}
