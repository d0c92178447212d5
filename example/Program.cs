// Plays the host's part: a world with two agents on their off-mesh links, the system updated
// a few times, then destroyed while one agent is still crossing.
using System;
using Pathfinding.ECS;
using Unity.Entities;
using Unity.Mathematics;

// Builds an in-memory world with the traversal system and two agents, then runs six updates,
// printing each agent's position, its avoidance flag and whether it still holds the crossing
// component. After destroying the system, it resumes the second agent's state machine once more.
var state = new SystemState(new EntityManager());
var system = new OffMeshLinkTraversalSystem();
system.OnCreate(ref state);
var agents = new[] {
	Agent(new float3(1, 0, 0), new float3(2, 0, 0)),
	Agent(new float3(0, 0, 1), new float3(0, 2, 4)),
};

// Each update resumes every entity that still holds the component, and removes the component once
// Resume returns false, so "across" means that crossing has ended.
for (int update = 1; update <= 6; update++) {
	system.OnUpdate(ref state);
	foreach (var (entity, ctx) in agents) {
		var crossing = state.EntityManager.HasComponent<ManagedAgentOffMeshLinkTraversal>(entity) ? "crossing" : "across";
		Console.WriteLine($"update {update}, agent {entity.Index}: {Show(ctx.position)}, avoidance {(ctx.localAvoidanceEnabled ? "on" : "off")}, {crossing}");
	}
}

system.OnDestroy(ref state);
var (stillCrossing, abortedCtx) = agents[1];
var stateMachine = state.EntityManager.GetComponentData<ManagedAgentOffMeshLinkTraversal>(stillCrossing).stateMachine;
// Resume returns false once the coroutine has been nulled, so this prints whether destroying the
// system aborted this crossing.
Console.WriteLine($"system destroyed; agent {stillCrossing.Index} moves on: {stateMachine.Resume()}, stays at {Show(abortedCtx.position)}");

(Entity, AgentOffMeshLinkTraversalContext) Agent (float3 start, float3 end) {
	// Each step covers speed × deltaTime = 0.5 units, and the agent starts at the origin.
	var ctx = new AgentOffMeshLinkTraversalContext {
		linkInfo = new OffMeshLinkInfo { relativeStart = start, relativeEnd = end },
		movementPlane = new MovementPlane(quaternion.identity),
		rotation = quaternion.identity,
		speed = 1,
		deltaTime = 0.5f,
	};
	var entity = state.EntityManager.CreateEntity();
	// The context is a class, so the state machine and the returned ctx share it, and printed
	// positions show the system's moves.
	state.EntityManager.AddComponentData(entity, new ManagedAgentOffMeshLinkTraversal { stateMachine = new OffMeshLinkStateMachine(ctx) });
	return (entity, ctx);
}

static string Show (float3 p) => $"({p.x:0.00}, {p.y:0.00}, {p.z:0.00})";
