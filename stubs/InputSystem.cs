// Stand-in for Unity's Input System package: a keyboard whose keys Host.RunFrame presses for one frame.
namespace UnityEngine.InputSystem
{
    public class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    public class Keyboard
    {
        /// <summary>
        /// Never null here; the Input System gives null when no keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new();
        public KeyControl f6Key { get; } = new();
        public KeyControl f7Key { get; } = new();
        public KeyControl f8Key { get; } = new();
    }
}
