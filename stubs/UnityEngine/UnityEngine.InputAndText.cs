// Stand-in for the input and UI text types that game members expose: UnityEngine.InputSystem.InputAction (the
// Input System package) and TMPro.TextMeshProUGUI (TextMesh Pro). No devices exist: an action is pressed when
// the game (or a test) says so with Press.
namespace UnityEngine.InputSystem
{
    public sealed class InputAction : Il2CppSystem.Object
    {
        private bool _pressed;

        public bool IsPressed() => _pressed;

        /// <summary>Holds the action down (true) or lets it go (false).</summary>
        public void Press(bool down)
        {
            _pressed = down;
        }
    }
}

namespace TMPro
{
    /// <summary>A UI text component.</summary>
    public sealed class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        internal TextMeshProUGUI() { }

        public string text { get; set; } = "";
    }
}
