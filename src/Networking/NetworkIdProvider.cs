/*
 * Applies projectile spawns and projectile and item despawns to a world without allocating entity
 * ids. Projectiles are spawned with entity id 0 and told apart by a prediction id made of the
 * tick, the owner and a per-owner sequence number. Projectiles with no owner get sequence 0 and a
 * null owner. Other event types are ignored, and the event lists are left as they are.
 */
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Events.DespawnEvents;
using Elbevo.Core.ECS.Events.SpawnEvents;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Networking
{
	public class NetworkIdProvider : IIdProvider
	{
		private readonly byte[] _predictionIdPerOwner = new byte[256];

		public void ProcessSpawnsAndDespawns(World world)
		{
			// Resetting the counters on each call restarts the sequence at 1 for every owner; two
			// shots by owner 3 in one call get 1 and 2.
			System.Array.Clear(_predictionIdPerOwner, 0, _predictionIdPerOwner.Length);

			ProcessPredictedSpawns(world);
			ProcessPredictedDestroys(world);
		}

		private void ProcessPredictedSpawns(World world)
		{
			foreach (SpawnEvent obj in world._spawnEvents)
			{
				if (obj is ProjectileSpawnEvent projectileSpawn)
				{
					PredictionId id = new PredictionId { _tick = world._tick, _predictionId = 0, _ownerId = null };

					if (projectileSpawn.PlayerId.HasValue)
					{
						byte ownerId = projectileSpawn.PlayerId.Value;
						id = new PredictionId { _tick = world._tick, _predictionId = ++_predictionIdPerOwner[ownerId], _ownerId = ownerId };
					}

					world.SpawnProjectile(0, projectileSpawn.Position, projectileSpawn.LinearVelocity, projectileSpawn.Type, id, projectileSpawn.PlayerId.GetValueOrDefault(), projectileSpawn.OwnerIsSuper, projectileSpawn.FromTower);
				}
			}
		}

		private void ProcessPredictedDestroys(World world)
		{
			foreach (DespawnEvent obj in world._despawnEvents)
			{
				if (obj is ProjectileDespawnEvent projectileDespawn)
				{
					world.DespawnProjectile(projectileDespawn.EntityId);
				}
				else if (obj is ItemDespawnEvent itemDespawn)
				{
					world.DespawnItem(itemDespawn.EntityId);
				}
			}
		}
	}
}
