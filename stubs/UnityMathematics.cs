// A plain stand-in for Unity.Mathematics, a package of the Unity host that no registry serves.
// It holds only the members that this project calls.
using System;
using System.Numerics;

namespace Unity.Mathematics {
	public struct float2 {
		public float x, y;
		public static readonly float2 zero;

		public float2 (float x, float y) {
			this.x = x;
			this.y = y;
		}
	}

	public struct float3 {
		public float x, y, z;

		public float3 (float x, float y, float z) {
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static float3 operator + (float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static float3 operator - (float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
		public static float3 operator * (float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);
	}

	public struct quaternion {
		internal float x, y, z, w;
		public static readonly quaternion identity = new quaternion(0, 0, 0, 1);

		public quaternion (float x, float y, float z, float w) {
			this.x = x;
			this.y = y;
			this.z = z;
			this.w = w;
		}

		/// <summary>
		/// The rotation whose forward is along forward and whose up is as near up as it can be;
		/// identity when forward or up is zero, or when they are parallel.
		/// </summary>
		public static quaternion LookRotationSafe (float3 forward, float3 up) {
			var right = math.cross(up, forward);
			if (!(math.length(right) > 1e-6f * math.length(forward) * math.length(up))) return identity;
			// The columns of the rotation matrix are right, up and forward.
			var c0 = math.normalize(right);
			var c2 = math.normalize(forward);
			var c1 = math.cross(c2, c0);
			var trace = c0.x + c1.y + c2.z;
			if (trace > 0) {
				var s = 2 * MathF.Sqrt(1 + trace);
				return new quaternion((c1.z - c2.y) / s, (c2.x - c0.z) / s, (c0.y - c1.x) / s, s / 4);
			}
			if (c0.x > c1.y && c0.x > c2.z) {
				var s = 2 * MathF.Sqrt(1 + c0.x - c1.y - c2.z);
				return new quaternion(s / 4, (c1.x + c0.y) / s, (c2.x + c0.z) / s, (c1.z - c2.y) / s);
			}
			if (c1.y > c2.z) {
				var s = 2 * MathF.Sqrt(1 + c1.y - c0.x - c2.z);
				return new quaternion((c1.x + c0.y) / s, s / 4, (c2.y + c1.z) / s, (c2.x - c0.z) / s);
			}
			var t = 2 * MathF.Sqrt(1 + c2.z - c0.x - c1.y);
			return new quaternion((c2.x + c0.z) / t, (c2.y + c1.z) / t, t / 4, (c0.y - c1.x) / t);
		}
	}

	public static class math {
		public static int countbits (ulong x) => BitOperations.PopCount(x);
		public static int min (int x, int y) => Math.Min(x, y);
		public static float length (float3 x) => MathF.Sqrt(x.x * x.x + x.y * x.y + x.z * x.z);
		public static float3 normalize (float3 x) => x * (1 / length(x));
		public static float3 cross (float3 x, float3 y) => new float3(x.y * y.z - x.z * y.y, x.z * y.x - x.x * y.z, x.x * y.y - x.y * y.x);
		public static quaternion conjugate (quaternion q) => new quaternion(-q.x, -q.y, -q.z, q.w);

		/// <summary>The vector v rotated by q.</summary>
		public static float3 mul (quaternion q, float3 v) {
			var axis = new float3(q.x, q.y, q.z);
			var t = cross(axis, v) * 2;
			return v + t * q.w + cross(axis, t);
		}
	}
}
