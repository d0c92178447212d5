// A plain stand-in for the other Unity host packages that this project names and no registry
// serves: Burst, Jobs and Collections hold only the members that this project calls, and the
// remaining imported namespaces are empty.
namespace Unity.Burst.Intrinsics {
	/// <summary>128 bits, one per entity of a chunk.</summary>
	public struct v128 {
		public ulong ULong0, ULong1;
	}
}

namespace Unity.Jobs {
	public struct JobHandle { }
}

namespace Unity.Collections {
	public enum Allocator { Temp }

	public struct NativeArray<T> {
		readonly T[] array;

		public NativeArray (T[] array, Allocator allocator) {
			this.array = array;
		}

		public int Length => array.Length;
		public T this[int index] => array[index];
	}
}

namespace Unity.Collections.LowLevel.Unsafe.NotBurstCompatible { }
namespace Unity.Entities.LowLevel.Unsafe { }
namespace Unity.Profiling.LowLevel.Unsafe { }
namespace Unity.Transforms { }
namespace UnityEngine { }
