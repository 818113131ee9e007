// Stand-in for the input package type UnityEngine.InputSystem.InputBinding (not the package): a
// control path, and an override path that takes its place while set.
namespace UnityEngine.InputSystem
{
    public struct InputBinding
    {
        public string path { get; set; }
        public string overridePath { get; set; }
        public string effectivePath => overridePath ?? path;
    }
}
