/*
 * The code does three things. A default coroutine walks an agent across an off-mesh link. A job
 * aborts every traversal that is still running. A helper builds the query and component handle
 * that the job needs. The coroutine first moves the agent to the link start and then to the link
 * end, facing along the link, and it drops local avoidance for the crossing. The job reads each
 * ManagedAgentOffMeshLinkTraversal component and calls OnAbortTraversingOffMeshLink on its
 * stateMachine. Init must run before Run or Schedule so that a valid type handle exists, and
 * AssignEntityManager must run before any chunk is executed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Pathfinding.Drawing;
using Pathfinding.ECS;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Burst;
using Unity.Jobs;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Profiling;
using Unity.Profiling.LowLevel.Unsafe;
using Unity.Burst.Intrinsics;
using UnityEngine;
using Unity.Entities.LowLevel.Unsafe;
using TargetNode = Pathfinding.GraphNode;
using System.Diagnostics;
using Unity.Transforms;
using Unity.Collections.LowLevel.Unsafe.NotBurstCompatible;
using Pathfinding.Drawing.Text;

namespace Pathfinding.ECS {
	using Pathfinding.ECS.RVO;
	using Pathfinding.ECS.NavmeshUpdates;
	using Pathfinding.ECS.Recast;
	using Pathfinding.RVO;
	using Pathfinding.Util;
	using Pathfinding.Collections;

	public struct StartOffMeshLinkTransitionJob {
		public EntityCommandBuffer commandBuffer;
		/// <summary>
		/// This is an iterator: each yield return null suspends the traversal until the caller
		/// resumes it, and the sequence ends once the agent reaches relativeEnd. The only value it
		/// ever yields is null.
		/// </summary>
		public static IEnumerable<object> DefaultOnTraverseOffMeshLink (AgentOffMeshLinkTraversalContext ctx) {
			var linkInfo = ctx.linkInfo;
			// Transform movement plane rotation to quaternion. We only care about the 'upwards' direction, but another component
			// double checks that the agent is not rotated along other axes.
			var planeWorldDirection = ctx.movementPlane.ToWorld(float2.zero, 1);
			// The start-to-end offset is projected into the movement plane and mapped back with
			// elevation 0, so the agent faces along the link without tilting towards its height
			// difference.
			var lookDirection = ctx.movementPlane.ToWorld(ctx.movementPlane.ToPlane(linkInfo.relativeEnd - linkInfo.relativeStart), 0);
			// LookRotationSafe returns the identity rotation when the vectors are degenerate, for
			// example when start and end coincide within the plane.
			var rot = quaternion.LookRotationSafe(lookDirection, planeWorldDirection);

			// MoveTowards is called once per resumption until it reports reached. The same rot and
			// flags are reused in both phases.
			while (!ctx.MoveTowards(linkInfo.relativeStart, rot, slowdown: true, softObstacles: false).reached) {
				yield return null;
			}

			// Avoidance is turned off only after the start point is reached, so the approach still
			// avoids other agents while the crossing itself does not.
			ctx.DisableLocalAvoidance();

			while (!ctx.MoveTowards(linkInfo.relativeEnd, rot, slowdown: true, softObstacles: false).reached) {
				yield return null;
			}
		}
	}

	/// <summary>
	/// The chunk entry point loops over the entities in a chunk and forwards each component to the
	/// per-entity Execute.
	/// </summary>
	public struct ManagedOffMeshLinkTransitionCleanupJob : IJobEntity, IJobChunk {
		private InternalCompilerQueryAndHandleData.TypeHandle __TypeHandle;
		/// <summary>
		/// GetManagedComponentAccessor needs this to read managed components; AssignEntityManager
		/// sets it.
		/// </summary>
		public EntityManager __EntityManager;

		public void Execute (ManagedAgentOffMeshLinkTraversal managedLinkInfo) {
			// This class contains the full coroutine with the entire traversal sequence
			// Dispose it
			managedLinkInfo.stateMachine.OnAbortTraversingOffMeshLink();
		}

		/// <summary>
		/// The chunk is handled one of three ways: every entity when no mask applies, contiguous
		/// enabled ranges when the mask is compact, or a per-bit scan otherwise.
		/// </summary>
		public void Execute (in ArchetypeChunk chunk, int chunkIndexInQuery, bool useEnabledMask, in Unity.Burst.Intrinsics.v128 chunkEnabledMask) {
			// __TypeHandle must already have been copied in by Run, Schedule or ScheduleParallel,
			// or this accessor uses an unassigned handle.
			var managedLinkInfo_ = chunk.GetManagedComponentAccessor<ManagedAgentOffMeshLinkTraversal>(ref this.__TypeHandle.__Pathfinding_ECS_ManagedAgentOffMeshLinkTraversal_RW_ComponentTypeHandle, this.__EntityManager);
			var count = chunk.Count;
			{
				if (!useEnabledMask) {
					for (int entityIndexInChunk = 0; entityIndexInChunk < count; entityIndexInChunk++) {
						var managedLinkInfo = managedLinkInfo_[entityIndexInChunk];
						this.Execute(managedLinkInfo);
					}
				} else {
					// Burst does not whitelist the IAccessor.this[] method, and making that method whitelisted too
					// will force the methods to not be inlined, which can give a significant performance hit.
					// So instead we get an internal array with all components that we can access, and use that to modify the components.
					var hasLowSparsity = math.countbits(chunkEnabledMask.ULong0 ^ (chunkEnabledMask.ULong0 << 1)) + math.countbits(chunkEnabledMask.ULong1 ^ (chunkEnabledMask.ULong1 << 1)) - 1 <= 4;
					// XOR-ing each mask word with itself shifted left marks every boundary between
					// enabled and disabled bits. For example, bits 4 to 6 set in ULong0 with
					// ULong1 zero give 2 boundaries, 2 - 1 = 1 ≤ 4, so the range path is taken. A
					// mask like 0b01010101 has many boundaries and uses the per-bit scan instead.
					if (hasLowSparsity) {
						// It's in general faster to use the output of TryGetNextRange when the index density is high.
						var end = 0;
						// TryGetNextRange yields the half-open range [start, end). Feeding end
						// back in continues the search after that range, and the loop stops when
						// no range remains.
						while (EnabledBitUtility.TryGetNextRange(chunkEnabledMask, end, out var start, out end)) {
							for (int entityIndexInChunk = start; entityIndexInChunk < end; entityIndexInChunk++) {
								var managedLinkInfo = managedLinkInfo_[entityIndexInChunk];
								this.Execute(managedLinkInfo);
							}
						}
					} else {
						// ULong0 covers entities 0 to 63. Shifting right after each entity keeps
						// bit 0 aligned with the current index, and count0 stops the loop at the
						// chunk's real size.
						var v = chunkEnabledMask.ULong0;
						var count0 = math.min(64, count);
						for (int entityIndexInChunk = 0; entityIndexInChunk < count0; entityIndexInChunk++) {
							if ((v & 1) != 0) {
								var managedLinkInfo = managedLinkInfo_[entityIndexInChunk];
								this.Execute(managedLinkInfo);
							}
							v >>= 1;
						}
						// ULong1 covers entities 64 to 127; this loop runs only when the chunk
						// holds more than 64 entities.
						v = chunkEnabledMask.ULong1;
						for (int entityIndexInChunk = 64; entityIndexInChunk < count; entityIndexInChunk++) {
							if ((v & 1) != 0) {
								var managedLinkInfo = managedLinkInfo_[entityIndexInChunk];
								this.Execute(managedLinkInfo);
							}
							v >>= 1;
						}
					}
				}
			}
		}

		/// <summary>
		/// Every Run and Schedule overload below throws when called as written. In this file, the
		/// job actually executes through the helpers in InternalCompilerQueryAndHandleData.
		/// </summary>
		private JobHandle __ThrowCodeGenException() => throw new System.Exception("This method should have been replaced by source gen.");
		/// <summary>
		/// Runs this job (entirely) using the main thread.
		/// </summary>
		public void Run() => __ThrowCodeGenException();
		/// <summary>
		/// Runs this job (entirely) using the main thread.
		/// </summary>
		/// <remarks>
		/// Helper variant of [`IJobParallelForExtensions.Run`](https://docs.unity3d.com/Packages/com.unity.entities@1.3/api/Unity.Jobs.IJobParallelForExtensions.html#Unity_Jobs_IJobParallelForExtensions_Run__1___0_) that omits passing the struct as a parameter.
		/// </remarks>
		public void RunByRef() => __ThrowCodeGenException();
		public void Run(EntityQuery query) => __ThrowCodeGenException();
		/// <summary>
		/// Runs this job (entirely) using the main thread.
		/// </summary>
		public void RunByRef(EntityQuery query) => __ThrowCodeGenException();
		public JobHandle Schedule(JobHandle dependsOn) => __ThrowCodeGenException();
		public JobHandle ScheduleByRef(JobHandle dependsOn) => __ThrowCodeGenException();
		public JobHandle Schedule(EntityQuery query, JobHandle dependsOn) => __ThrowCodeGenException();
		public JobHandle ScheduleByRef(EntityQuery query, JobHandle dependsOn) => __ThrowCodeGenException();
		public void Schedule() => __ThrowCodeGenException();
		public void ScheduleByRef() => __ThrowCodeGenException();
		public void Schedule(EntityQuery query) => __ThrowCodeGenException();
		public void ScheduleByRef(EntityQuery query) => __ThrowCodeGenException();
		public JobHandle ScheduleParallel(JobHandle dependsOn) => __ThrowCodeGenException();
		public JobHandle ScheduleParallelByRef(JobHandle dependsOn) => __ThrowCodeGenException();
		public JobHandle ScheduleParallel(EntityQuery query, JobHandle dependsOn) => __ThrowCodeGenException();
		public JobHandle ScheduleParallelByRef(EntityQuery query, JobHandle dependsOn) => __ThrowCodeGenException();
		public JobHandle ScheduleParallel(EntityQuery query, JobHandle dependsOn, NativeArray<int> chunkBaseEntityIndices) => __ThrowCodeGenException();
		public JobHandle ScheduleParallelByRef(EntityQuery query, JobHandle dependsOn, NativeArray<int> chunkBaseEntityIndices) => __ThrowCodeGenException();
		public void ScheduleParallel() => __ThrowCodeGenException();
		public void ScheduleParallelByRef() => __ThrowCodeGenException();
		public void ScheduleParallel(EntityQuery query) => __ThrowCodeGenException();
		public void ScheduleParallelByRef(EntityQuery query) => __ThrowCodeGenException();
		/// <summary>
		/// The explicit IJobChunk implementation forwards to the public overload, passing
		/// unfilteredChunkIndex as chunkIndexInQuery.
		/// </summary>
		void IJobChunk.Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in Unity.Burst.Intrinsics.v128 chunkEnabledMask) {
			Execute(in chunk, unfilteredChunkIndex, useEnabledMask, in chunkEnabledMask);
		}

		public struct InternalCompilerQueryAndHandleData {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			void __AssignQueries (ref SystemState state) {
				// The query needs only ManagedAgentOffMeshLinkTraversal and applies no Any, None,
				// Disabled or Absent filters.
				DefaultQuery = state.GetEntityQuery(new EntityQueryDesc[] { new EntityQueryDesc{ All = new ComponentType[]{typeof(global::Pathfinding.ECS.ManagedAgentOffMeshLinkTraversal) }, Any = new ComponentType[0], None = new ComponentType[0], Disabled = new ComponentType[0], Absent = new ComponentType[0], Options = EntityQueryOptions.Default }});
			}
			public void Init (ref SystemState state, bool assignDefaultQuery) {
				// When assignDefaultQuery is false, DefaultQuery stays unset and callers must
				// supply their own query. The type handle is assigned either way.
				if (assignDefaultQuery) __AssignQueries(ref state);
				__TypeHandle.__AssignHandles(ref state);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public void Run (ref ManagedOffMeshLinkTransitionCleanupJob job, EntityQuery query) {
				job.__TypeHandle = __TypeHandle;
				// This runs the job synchronously on the calling thread, without scheduling a job.
				Unity.Entities.Internal.InternalCompilerInterface.JobChunkInterface.RunByRefWithoutJobs<ManagedOffMeshLinkTransitionCleanupJob>(ref job, query);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public JobHandle Schedule (ref ManagedOffMeshLinkTransitionCleanupJob job, EntityQuery query, JobHandle dependency) {
				job.__TypeHandle = __TypeHandle;
				return JobChunkExtensions.ScheduleByRef(ref job, query, dependency);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public JobHandle ScheduleParallel (ref ManagedOffMeshLinkTransitionCleanupJob job, EntityQuery query, JobHandle dependency) {
				job.__TypeHandle = __TypeHandle;
				// Chunks are spread over worker threads here.
				return JobChunkExtensions.ScheduleParallelByRef(ref job, query, dependency);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public void UpdateBaseEntityIndexArray (ref ManagedOffMeshLinkTransitionCleanupJob job, EntityQuery query, ref SystemState state) {
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public JobHandle UpdateBaseEntityIndexArray (ref ManagedOffMeshLinkTransitionCleanupJob job, EntityQuery query, JobHandle dependency, ref SystemState state) {
				// The dependency is returned unchanged, since no index array has to be built
				// first.
				return dependency;
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public void AssignEntityManager (ref ManagedOffMeshLinkTransitionCleanupJob job, EntityManager entityManager) {
				job.__EntityManager = entityManager;
			}
			public EntityQuery DefaultQuery;
			public TypeHandle __TypeHandle;
			public struct TypeHandle
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public void __AssignHandles(ref SystemState state)
				{
					__Pathfinding_ECS_ManagedAgentOffMeshLinkTraversal_RW_ComponentTypeHandle = state.EntityManager.GetComponentTypeHandle<global::Pathfinding.ECS.ManagedAgentOffMeshLinkTraversal>(false);
				}
				/// <summary>
				/// A component type handle must be refreshed with Update before it is used in a
				/// later system update, or its safety and version data go stale.
				/// </summary>
				public void Update(ref SystemState state)
				{
					__Pathfinding_ECS_ManagedAgentOffMeshLinkTraversal_RW_ComponentTypeHandle.Update(ref state);
				}
				public Unity.Entities.ComponentTypeHandle<global::Pathfinding.ECS.ManagedAgentOffMeshLinkTraversal> __Pathfinding_ECS_ManagedAgentOffMeshLinkTraversal_RW_ComponentTypeHandle;
			}
		}

		public struct InternalCompiler {
			/// <summary>Checks the scheduling code for errors.</summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			[System.Diagnostics.Conditional("ENABLE_UNITY_COLLECTIONS_CHECKS")]
			public static void CheckForErrors (int scheduleType) {
				// Schedule type 2 is the parallel case, which the message rejects for a managed
				// Execute. The Conditional attribute removes every call to this method unless
				// ENABLE_UNITY_COLLECTIONS_CHECKS is defined.
				if (scheduleType == 2) {
					throw new InvalidOperationException("Tried to ScheduleParallel a job with a managed execute signature. Please use .Run or .Schedule instead.");
				}
			}
		}
	}
}
