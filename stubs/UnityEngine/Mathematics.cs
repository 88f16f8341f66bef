// Stand-in for the Unity.Mathematics and Unity.Collections packages (what the callers use).
namespace Unity.Mathematics
{
    public struct float2
    {
        public float x, y;
        public float2(float x, float y) { this.x = x; this.y = y; }
    }
}

namespace Unity.Collections
{
    public enum Allocator { } // the namespace is imported; nothing in it is called
}
