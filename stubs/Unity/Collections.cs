// Stand-in for Unity.Collections: the Allocator the netcode buffers take.

namespace Unity.Collections
{
    public enum Allocator { Temp }
}
