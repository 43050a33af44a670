// Stand-in for Unity.Collections: only the allocator labels that Netcode's buffers take.
namespace Unity.Collections
{
    public enum Allocator { Temp = 2, Persistent = 4 }
}
