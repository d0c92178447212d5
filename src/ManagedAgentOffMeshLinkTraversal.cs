using System.Collections.Generic;
using Unity.Entities;

namespace Pathfinding.ECS {
	/// <summary>The managed component of an agent that is crossing an off-mesh link.</summary>
	public class ManagedAgentOffMeshLinkTraversal : IComponentData {
		public OffMeshLinkStateMachine stateMachine;
	}

	/// <summary>Holds the coroutine of one agent's crossing and resumes it one step at a time.</summary>
	public class OffMeshLinkStateMachine {
		IEnumerator<object> coroutine;

		public OffMeshLinkStateMachine (AgentOffMeshLinkTraversalContext ctx) {
			coroutine = StartOffMeshLinkTransitionJob.DefaultOnTraverseOffMeshLink(ctx).GetEnumerator();
		}

		/// <summary>Resumes the crossing by one step; false once it has ended or was aborted.</summary>
		public bool Resume () => coroutine != null && coroutine.MoveNext();

		/// <summary>Disposes the coroutine, so the crossing never moves again.</summary>
		public void OnAbortTraversingOffMeshLink () {
			coroutine?.Dispose();
			coroutine = null;
		}
	}
}
