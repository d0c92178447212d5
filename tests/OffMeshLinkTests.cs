/*
 * Tests the system and the cleanup job through the in-memory EntityManager. They cover walking to
 * the link start and then crossing with avoidance off, a vertical link that keeps an identity
 * rotation, destruction that freezes crossings, mask-driven aborts, and CheckForErrors. Agents
 * come from the Agent helper, whose shared context lets the assertions read the state directly.
 */
using System;
using Pathfinding.ECS;
using Unity.Burst.Intrinsics;
using Unity.Entities;
using Unity.Mathematics;
using Xunit;

public class OffMeshLinkTests {
	[Fact]
	public void SystemWalksToStartThenCrossesWithoutAvoidance () {
		var (state, system) = World();
		var (entity, ctx) = Agent(state.EntityManager, new float3(0, 0, 1), new float3(3, 2, 5));

		// The start is 1 unit away and one step is 1 × 0.5 = 0.5, so the first update leaves the
		// agent halfway with avoidance still on.
		system.OnUpdate(ref state);
		Assert.Equal(new float3(0, 0, 0.5f), ctx.position);
		Assert.True(ctx.localAvoidanceEnabled);

		// The link from (0,0,1) to (3,2,5) is about 5.39 units long, so twenty half-unit steps are
		// enough to finish it.
		for (int i = 0; i < 20; i++) system.OnUpdate(ref state);
		Assert.Equal(new float3(3, 2, 5), ctx.position);
		Assert.False(ctx.localAvoidanceEnabled);
		// Faces along the link flattened onto the plane.
		Assert.True(math.length(math.mul(ctx.rotation, new float3(0, 0, 1)) - math.normalize(new float3(3, 0, 4))) < 1e-5f);
		// OnUpdate removes the component once Resume returns false, so its absence shows that the
		// crossing ended.
		Assert.False(state.EntityManager.HasComponent<ManagedAgentOffMeshLinkTraversal>(entity));
	}

	[Fact]
	public void VerticalLinkKeepsIdentityRotation () {
		var manager = new EntityManager();
		var (entity, ctx) = Agent(manager, new float3(0, 0, 0), new float3(0, 3, 0));
		manager.GetComponentData<ManagedAgentOffMeshLinkTraversal>(entity).stateMachine.Resume();
		Assert.Equal(quaternion.identity, ctx.rotation);
	}

	[Fact]
	public void DestroyAbortsEveryCrossingStillGoing () {
		var (state, system) = World();
		var (_, first) = Agent(state.EntityManager, new float3(0, 0, 1), new float3(0, 0, 9));
		var (_, second) = Agent(state.EntityManager, new float3(1, 0, 0), new float3(9, 0, 0));
		for (int i = 0; i < 4; i++) system.OnUpdate(ref state);

		system.OnDestroy(ref state);
		var (firstPosition, secondPosition) = (first.position, second.position);
		// The positions saved after OnDestroy must not change, so this update has to leave both
		// agents where they stopped.
		system.OnUpdate(ref state);
		Assert.Equal(firstPosition, first.position);
		Assert.Equal(secondPosition, second.position);
	}

	[Theory]
	[InlineData(0x3FFUL | ~0UL << 20, 0x3FUL)] // two runs: the range path
	[InlineData(0x5555555555555555UL, 0x15UL)] // every other bit: the bit-by-bit path
	public void CleanupJobAbortsExactlyTheEnabledAgents (ulong low, ulong high) {
		var manager = new EntityManager();
		var entities = new Entity[70];
		for (int i = 0; i < entities.Length; i++) entities[i] = Agent(manager, new float3(0, 0, 1), new float3(0, 0, 9)).Item1;

		IJobChunk job = new ManagedOffMeshLinkTransitionCleanupJob { __EntityManager = manager };
		// Seventy entities use all 64 low bits and 6 high bits. The second case sets bits 0, 2 and
		// 4 of the high word, which are entities 64, 66 and 68.
		job.Execute(new ArchetypeChunk(entities), 0, true, new v128 { ULong0 = low, ULong1 = high });
		for (int i = 0; i < entities.Length; i++) {
			var enabled = ((i < 64 ? low >> i : high >> (i - 64)) & 1) != 0;
			// An aborted machine returns false, while an untouched one is still walking to its
			// start and returns true.
			Assert.Equal(!enabled, manager.GetComponentData<ManagedAgentOffMeshLinkTraversal>(entities[i]).stateMachine.Resume());
		}
	}

	[Fact]
	public void ManagedJobRefusesParallelScheduling () {
		Assert.Throws<InvalidOperationException>(() => ManagedOffMeshLinkTransitionCleanupJob.InternalCompiler.CheckForErrors(2));
		ManagedOffMeshLinkTransitionCleanupJob.InternalCompiler.CheckForErrors(1);
	}

	static (SystemState, OffMeshLinkTraversalSystem) World () {
		var state = new SystemState(new EntityManager());
		var system = new OffMeshLinkTraversalSystem();
		system.OnCreate(ref state);
		return (state, system);
	}

	/// <summary>An agent at the origin, about to cross from start to end, on a plane turned a quarter about y.</summary>
	static (Entity, AgentOffMeshLinkTraversalContext) Agent (EntityManager manager, float3 start, float3 end) {
		var ctx = new AgentOffMeshLinkTraversalContext {
			linkInfo = new OffMeshLinkInfo { relativeStart = start, relativeEnd = end },
			movementPlane = new MovementPlane(new quaternion(0, 0.70710677f, 0, 0.70710677f)),
			speed = 1,
			deltaTime = 0.5f,
		};
		var entity = manager.CreateEntity();
		manager.AddComponentData(entity, new ManagedAgentOffMeshLinkTraversal { stateMachine = new OffMeshLinkStateMachine(ctx) });
		return (entity, ctx);
	}
}
