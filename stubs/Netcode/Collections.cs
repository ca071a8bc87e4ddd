// Stand-in for Unity.Collections: the allocator that the message buffers name.
namespace Unity.Collections;

public enum Allocator
{
    Temp = 2
}
