// Stand-in for the engine's Unity.Collections Allocator (the allocation lifetime a native buffer is made with).
namespace Unity.Collections;

public enum Allocator { Temp = 2 }
