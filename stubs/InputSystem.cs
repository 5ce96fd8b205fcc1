// Stand-in for Unity's Input System, which does not run here: the mouse, the touchscreen and the
// pointer as the scripts read them. The host (EngineStandIn) presses, releases and moves them;
// the this-frame flags refresh when a frame begins.
namespace UnityEngine.InputSystem
{
    public class ButtonControl
    {
        internal bool held;

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }

        internal void Refresh()
        {
            wasPressedThisFrame = held && !isPressed;
            isPressed = held;
        }
    }

    public class Vector2Control
    {
        internal Vector2 value;

        public Vector2 ReadValue() => value;
    }

    public class IntegerControl
    {
        internal int value;

        public int ReadValue() => value;
    }

    public class TouchControl
    {
        public ButtonControl press { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
        public IntegerControl touchId { get; } = new IntegerControl();
    }

    public class Pointer
    {
        /// <summary>The pointer used last.</summary>
        public static Pointer current { get; internal set; }

        public Vector2Control position { get; protected set; } = new Vector2Control();
        public ButtonControl press { get; protected set; } = new ButtonControl();
    }

    public class Mouse : Pointer
    {
        public static new Mouse current { get; internal set; }

        public ButtonControl leftButton => press;
    }

    public class Touchscreen : Pointer
    {
        public Touchscreen()
        {
            for (int i = 0; i < touches.Length; i++) touches[i] = new TouchControl();
            position = primaryTouch.position;
            press = primaryTouch.press;
        }

        public static new Touchscreen current { get; internal set; }

        public TouchControl[] touches { get; } = new TouchControl[10];
        public TouchControl primaryTouch => touches[0];
    }
}
