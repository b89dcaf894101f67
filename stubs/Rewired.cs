// Stand-in for Rewired, the game's input library: the keyboard sees the same key presses as the
// Unity stand-in, also while UnityEngine.Input throws. isReady stays false until the host says the
// game's input is set up.
using UnityEngine;

namespace Rewired
{
    public static class ReInput
    {
        public static bool isReady { get; set; }
        public static ControllerHelper controllers { get; } = new ControllerHelper();

        public sealed class ControllerHelper
        {
            public Keyboard Keyboard { get; } = new Keyboard();
        }
    }

    public sealed class Keyboard
    {
        public bool GetKeyDown(KeyCode key) => Input.Pressed.Contains(key);
    }
}
