using Unity.Collections;
using Unity.Entities;

namespace Pathfinding.ECS {
	/// <summary>
	/// Moves every agent that is crossing an off-mesh link one step each update, and aborts the
	/// crossings still going when it is destroyed.
	/// </summary>
	public struct OffMeshLinkTraversalSystem : ISystem {
		ManagedOffMeshLinkTransitionCleanupJob.InternalCompilerQueryAndHandleData queryAndHandleData;

		public void OnCreate (ref SystemState state) {
			queryAndHandleData.Init(ref state, true);
		}

		public void OnUpdate (ref SystemState state) {
			var entities = queryAndHandleData.DefaultQuery.ToEntityArray(Allocator.Temp);
			for (int i = 0; i < entities.Length; i++) {
				if (!state.EntityManager.GetComponentData<ManagedAgentOffMeshLinkTraversal>(entities[i]).stateMachine.Resume()) {
					state.EntityManager.RemoveComponent<ManagedAgentOffMeshLinkTraversal>(entities[i]);
				}
			}
		}

		public void OnDestroy (ref SystemState state) {
			var job = new ManagedOffMeshLinkTransitionCleanupJob();
			queryAndHandleData.__TypeHandle.Update(ref state);
			queryAndHandleData.AssignEntityManager(ref job, state.EntityManager);
			queryAndHandleData.Run(ref job, queryAndHandleData.DefaultQuery);
		}
	}
}
