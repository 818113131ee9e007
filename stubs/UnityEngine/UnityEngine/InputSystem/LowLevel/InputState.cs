// Stand-in for the input package type UnityEngine.InputSystem.LowLevel.InputState (not the package):
// updateCount goes up once per Frames.Tick.
namespace UnityEngine.InputSystem.LowLevel
{
    public static class InputState
    {
        public static uint updateCount { get; internal set; }
    }
}
