// Stand-in for Unity's Input System: an action is triggered during the one frame after the host
// queued a press of its bound key.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public sealed class InputAction
    {
        private readonly string binding;

        public InputAction(string binding)
        {
            this.binding = binding;
        }

        public bool triggered => InputSystem.PressedThisFrame.Contains(binding);

        // "<Keyboard>/leftBracket" reads "[", as the rebinds screen shows it.
        public string GetBindingDisplayString()
        {
            string control = binding.Substring(binding.LastIndexOf('/') + 1);
            return control switch
            {
                "leftBracket" => "[",
                "rightBracket" => "]",
                _ => control.Length > 0 ? char.ToUpperInvariant(control[0]) + control.Substring(1) : string.Empty
            };
        }
    }

    public static class InputSystem
    {
        private static HashSet<string> queued = new HashSet<string>();
        internal static HashSet<string> PressedThisFrame = new HashSet<string>();

        /// <summary>
        /// Stand-in only: presses the key at a control path such as "&lt;Keyboard&gt;/rightBracket"
        /// for the next frame.
        /// </summary>
        public static void QueueKeyPress(string controlPath) => queued.Add(controlPath);

        internal static void BeginFrame()
        {
            PressedThisFrame = queued;
            queued = new HashSet<string>();
        }
    }
}
