using Unity.Mathematics;

namespace Pathfinding.ECS {
	/// <summary>Where the crossing of an off-mesh link begins and ends.</summary>
	public struct OffMeshLinkInfo {
		/// <summary>The world point where the crossing begins.</summary>
		public float3 relativeStart;
		/// <summary>The world point where the crossing ends.</summary>
		public float3 relativeEnd;
	}

	/// <summary>The plane that an agent moves in: a rotation whose own frame has y up.</summary>
	public struct MovementPlane {
		public quaternion rotation;

		public MovementPlane (quaternion rotation) {
			this.rotation = rotation;
		}

		/// <summary>The point's x and z in the plane's frame.</summary>
		public float2 ToPlane (float3 point) {
			var local = math.mul(math.conjugate(rotation), point);
			return new float2(local.x, local.z);
		}

		/// <summary>A point on the plane, raised by elevation, in world space.</summary>
		public float3 ToWorld (float2 point, float elevation) => math.mul(rotation, new float3(point.x, elevation, point.y));
	}

	public struct MoveTowardsResult {
		/// <summary>True once the point was within the agent's step.</summary>
		public bool reached;
	}

	/// <summary>An agent that is crossing an off-mesh link, as its crossing coroutine sees it.</summary>
	public class AgentOffMeshLinkTraversalContext {
		public OffMeshLinkInfo linkInfo;
		public MovementPlane movementPlane;
		public float3 position;
		public quaternion rotation;
		/// <summary>World units the agent moves per second.</summary>
		public float speed;
		/// <summary>Seconds that one step of MoveTowards covers.</summary>
		public float deltaTime;
		/// <summary>On until DisableLocalAvoidance is called.</summary>
		public bool localAvoidanceEnabled = true;

		public void DisableLocalAvoidance () {
			localAvoidanceEnabled = false;
		}

		/// <summary>
		/// Turns the agent to rotation and moves it one step of speed × deltaTime toward position.
		/// With slowdown it stops on the point once the point is within that step.
		/// No other agents are simulated, so softObstacles has nothing to act on.
		/// </summary>
		public MoveTowardsResult MoveTowards (float3 position, quaternion rotation, bool slowdown, bool softObstacles) {
			this.rotation = rotation;
			var distance = math.length(position - this.position);
			var step = speed * deltaTime;
			if (slowdown && distance <= step) this.position = position;
			else if (distance > 0) this.position += (position - this.position) * (step / distance);
			return new MoveTowardsResult { reached = distance <= step };
		}
	}
}
