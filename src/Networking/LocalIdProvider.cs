/*
 * Turns the world's queued spawn and despawn events into entity creation and removal. Each new
 * entity gets a byte id from the world's free-id pool, and ids go back to that pool when an entity
 * leaves. ProcessSpawnsAndDespawns handles all spawns before any despawns. Each pass empties its
 * event list afterwards, so every event is acted on at most once.
 */
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events.DespawnEvents;
using Elbevo.Core.ECS.Events.SpawnEvents;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Networking
{
	public class LocalIdProvider : IIdProvider
	{
		public void ProcessSpawnsAndDespawns(World world)
		{
			ProcessSpawnEvents(world);
			ProcessDespawnEvents(world);
		}

		private void ProcessSpawnEvents(World world)
		{
			foreach (SpawnEvent obj in world._spawnEvents)
			{
				if (obj is ItemSpawnEvent itemSpawn)
				{
					byte id = world.GetFreeId();
					// An id of 0 is treated as none being available, so the event is skipped;
					// because the list is cleared at the end, it is dropped rather than retried.
					if (id == 0)
					{
						continue;
					}

					if (!world.SpawnItem(id, itemSpawn.Position, itemSpawn.Type, itemSpawn.LinearVelocity))
					{
						// A failed spawn hands its id straight back, so the pool does not lose it.
						world.ReturnFreeId(id);
					}
				}
				else if (obj is VehicleSpawnEvent vehicleSpawn)
				{
					byte id = world.GetFreeId();
					if (id == 0)
					{
						continue;
					}

					if (!world.SpawnVehicle(id, vehicleSpawn.Position, vehicleSpawn.Type))
					{
						world.ReturnFreeId(id);
					}
				}
				else if (obj is HellmetSpawnEvent hellmetSpawn)
				{
					byte id = world.GetFreeId();
					if (id == 0)
					{
						continue;
					}

					if (!world.SpawnHellmet(id, hellmetSpawn.PlayerId, hellmetSpawn.Position, hellmetSpawn.IsSuperHellmet, hellmetSpawn.IsRespawn))
					{
						world.ReturnFreeId(id);
					}
				}
				else if (obj is ProjectileSpawnEvent projectileSpawn)
				{
					byte id = world.GetFreeId();
					if (id == 0)
					{
						continue;
					}

					// Only the tick is set here; the per-owner prediction fields keep their
					// default values.
					var predId = new PredictionId { _tick = world._tick };
					if (!world.SpawnProjectile(id, projectileSpawn.Position, projectileSpawn.LinearVelocity,
						projectileSpawn.Type, predId, projectileSpawn.PlayerId.GetValueOrDefault(),
						projectileSpawn.OwnerIsSuper, projectileSpawn.FromTower))
					{
						world.ReturnFreeId(id);
					}
				}
				else if (obj is BoxSpawnEvent boxSpawn)
				{
					byte id = world.GetFreeId();
					if (id == 0)
					{
						continue;
					}

					if (!world.SpawnBox(id, boxSpawn.Position))
					{
						world.ReturnFreeId(id);
					}
				}
			}

			// Clearing after the loop rather than inside it keeps the foreach valid while
			// iterating.
			world._spawnEvents.Clear();
		}

		private void ProcessDespawnEvents(World world)
		{
			foreach (DespawnEvent obj in world._despawnEvents)
			{
				if (obj is ItemDespawnEvent itemDespawn)
				{
					// The id is returned only when the despawn succeeded, so a duplicate or stale
					// despawn event cannot put the same id into the pool twice.
					if (!world.DespawnItem(itemDespawn.EntityId)) continue;
					world.ReturnFreeId(itemDespawn.EntityId);
				}
				else if (obj is VehicleDespawnEvent vehicleDespawn)
				{
					if (!world.DespawnVehicle(vehicleDespawn.EntityId)) continue;
					world.ReturnFreeId(vehicleDespawn.EntityId);
				}
				else if (obj is HellmetDespawnEvent hellmetDespawn)
				{
					if (!world.DespawnHellmet(hellmetDespawn.EntityId)) continue;
					world.ReturnFreeId(hellmetDespawn.EntityId);
				}
				else if (obj is ProjectileDespawnEvent projectileDespawn)
				{
					if (!world.DespawnProjectile(projectileDespawn.EntityId)) continue;
					world.ReturnFreeId(projectileDespawn.EntityId);
				}
				else if (obj is BoxDespawnEvent boxDespawn)
				{
					if (!world.DespawnBox(boxDespawn.EntityId)) continue;
					world.ReturnFreeId(boxDespawn.EntityId);
				}
				else if (obj is TowerDespawnEvent towerDespawn)
				{
					// Towers are removed without touching the id pool, and the result of the call
					// is not checked.
					world.DespawnTower(towerDespawn.EntityId);
				}
			}

			world._despawnEvents.Clear();
		}
	}
}
