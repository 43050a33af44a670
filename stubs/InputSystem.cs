// Stand-in for Unity's Input System package: actions the host presses, holds and releases
// between frames.
using UnityEngine;

namespace UnityEngine.InputSystem
{
    public sealed class InputAction
    {
        readonly InputAction source;
        bool pressed;
        int pressFrame = -1;
        public string name { get; }
        public string Key { get; }
        public bool enabled { get; private set; }

        public InputAction(string name, string key) { this.name = name; Key = key; }
        InputAction(InputAction source) : this(source.name, source.Key) => this.source = source;

        /// <summary>The host's key: a press counts in the next frame that runs.</summary>
        public void Press() { pressed = true; pressFrame = Time.frameCount + 1; }
        public void Release() => pressed = false;

        public bool IsPressed() => enabled && (source ?? this).pressed;
        public bool WasPressedThisFrame() => enabled && (source ?? this).pressFrame == Time.frameCount;
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public InputAction Clone() => new(this);
        public void Dispose() => enabled = false;
    }
}
