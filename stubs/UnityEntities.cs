// A plain stand-in for Unity.Entities, the Unity host's entity system, which no registry serves.
// The world lives in memory, and a job runs on the calling thread. It holds only the members
// that this project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Entities {
	public interface IComponentData { }
	public interface IJobEntity { }

	public interface IJobChunk {
		void Execute (in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask);
	}

	public interface ISystem {
		void OnCreate (ref SystemState state);
		void OnUpdate (ref SystemState state);
		void OnDestroy (ref SystemState state);
	}

	public struct Entity {
		public int Index;
	}

	public struct EntityCommandBuffer { }

	public enum EntityQueryOptions { Default = 0 }

	public struct ComponentType {
		internal Type type;

		public static implicit operator ComponentType (Type type) => new ComponentType { type = type };
	}

	public class EntityQueryDesc {
		public ComponentType[] All, Any, None, Disabled, Absent;
		public EntityQueryOptions Options;
	}

	/// <summary>Holds each entity's components in memory, keyed by their type.</summary>
	public class EntityManager {
		readonly List<Dictionary<Type, object>> components = new List<Dictionary<Type, object>>();

		public Entity CreateEntity () {
			components.Add(new Dictionary<Type, object>());
			return new Entity { Index = components.Count - 1 };
		}

		public void AddComponentData<T> (Entity entity, T componentData) => components[entity.Index][typeof(T)] = componentData;
		public T GetComponentData<T> (Entity entity) => (T)components[entity.Index][typeof(T)];
		public bool HasComponent<T> (Entity entity) => components[entity.Index].ContainsKey(typeof(T));
		public bool RemoveComponent<T> (Entity entity) => components[entity.Index].Remove(typeof(T));
		public ComponentTypeHandle<T> GetComponentTypeHandle<T> (bool isReadOnly) => new ComponentTypeHandle<T>();

		internal Entity[] Matching (EntityQueryDesc[] queryDesc) {
			return Enumerable.Range(0, components.Count)
				.Where(i => queryDesc.Any(desc => desc.All.All(type => components[i].ContainsKey(type.type))))
				.Select(i => new Entity { Index = i }).ToArray();
		}
	}

	public struct SystemState {
		public EntityManager EntityManager { get; }

		public SystemState (EntityManager entityManager) {
			EntityManager = entityManager;
		}

		/// <summary>A query for the entities that have all the All types of one of the descs.</summary>
		public EntityQuery GetEntityQuery (params EntityQueryDesc[] queryDesc) => new EntityQuery(EntityManager, queryDesc);
	}

	public struct EntityQuery {
		readonly EntityManager entityManager;
		readonly EntityQueryDesc[] queryDesc;

		internal EntityQuery (EntityManager entityManager, EntityQueryDesc[] queryDesc) {
			this.entityManager = entityManager;
			this.queryDesc = queryDesc;
		}

		internal Entity[] Entities => entityManager.Matching(queryDesc);

		public NativeArray<Entity> ToEntityArray (Allocator allocator) => new NativeArray<Entity>(Entities, allocator);
	}

	public struct ComponentTypeHandle<T> {
		/// <summary>The in-memory world keeps no versions, so there is nothing to refresh.</summary>
		public void Update (ref SystemState state) { }
	}

	/// <summary>Up to 128 entities that a job handles together.</summary>
	public readonly struct ArchetypeChunk {
		readonly Entity[] entities;

		public ArchetypeChunk (Entity[] entities) {
			this.entities = entities;
		}

		public int Count => entities.Length;

		public ManagedComponentAccessor<T> GetManagedComponentAccessor<T> (ref ComponentTypeHandle<T> typeHandle, EntityManager manager) => new ManagedComponentAccessor<T>(entities, manager);
	}

	public readonly struct ManagedComponentAccessor<T> {
		readonly Entity[] entities;
		readonly EntityManager manager;

		internal ManagedComponentAccessor (Entity[] entities, EntityManager manager) {
			this.entities = entities;
			this.manager = manager;
		}

		public T this[int index] => manager.GetComponentData<T>(entities[index]);
	}

	public static class EnabledBitUtility {
		/// <summary>The next run of set bits at or after firstIndexToCheck, as the half-open range [begin, end).</summary>
		public static bool TryGetNextRange (v128 mask, int firstIndexToCheck, out int nextRangeBegin, out int nextRangeEnd) {
			nextRangeBegin = firstIndexToCheck;
			while (nextRangeBegin < 128 && !IsSet(mask, nextRangeBegin)) nextRangeBegin++;
			nextRangeEnd = nextRangeBegin;
			while (nextRangeEnd < 128 && IsSet(mask, nextRangeEnd)) nextRangeEnd++;
			return nextRangeBegin < 128;
		}

		static bool IsSet (v128 mask, int index) => ((index < 64 ? mask.ULong0 >> index : mask.ULong1 >> (index - 64)) & 1) != 0;
	}

	public static class JobChunkExtensions {
		public static JobHandle ScheduleByRef<T> (ref this T jobData, EntityQuery query, JobHandle dependsOn) where T : struct, IJobChunk {
			Internal.InternalCompilerInterface.JobChunkInterface.RunByRefWithoutJobs(ref jobData, query);
			return dependsOn;
		}

		public static JobHandle ScheduleParallelByRef<T> (ref this T jobData, EntityQuery query, JobHandle dependsOn) where T : struct, IJobChunk => ScheduleByRef(ref jobData, query, dependsOn);
	}
}

namespace Unity.Entities.Internal {
	public static class InternalCompilerInterface {
		public static class JobChunkInterface {
			/// <summary>Executes the job once for each chunk of up to 128 matching entities; the query has no enableable component, so no mask is used.</summary>
			public static void RunByRefWithoutJobs<T> (ref T jobData, EntityQuery query) where T : struct, IJobChunk {
				var entities = query.Entities;
				for (int start = 0; start < entities.Length; start += 128) {
					var chunk = new ArchetypeChunk(entities[start..Math.Min(start + 128, entities.Length)]);
					jobData.Execute(in chunk, start / 128, false, default);
				}
			}
		}
	}
}
