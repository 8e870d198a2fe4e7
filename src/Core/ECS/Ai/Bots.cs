using System;
using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS.Ai
{
    /// <summary>
    /// Decides for a bot-driven hellmet as if it were a player: fight what comes into aggro range, take a weapon
    /// lying near, build the base's order (bots of a bot base choose it), and once the grace period is over go for
    /// enemy towers, houses and hellmets. A player's squad members only fight, arm themselves and build.
    /// </summary>
    internal static class Bots
    {
        /// <summary>
        /// Compared with a 3D distance, since NearestEnemy uses Vector3.Distance between positions.
        /// </summary>
        private const float AggroRange = 12f;
        private const float ThrowDistance = 5.6f;
        /// <summary>
        /// MoveTo adds the hellmet id to the tick, so bots re-plan on different ticks.
        /// </summary>
        private const int RepathTicks = 8;
        /// <summary>
        /// 1280 ticks, 20 seconds at the 1/64 step used below; unarmed bots of a bot base wait this
        /// long after the grace period before attacking.
        /// </summary>
        private const int UnarmedAttackDelayTicks = 20 * 64;

        /// <summary>
        /// The first case that applies wins: an enemy within AggroRange, then a weapon item within
        /// 20 units for an unarmed hellmet with free hands, then building, then attacking (bot
        /// bases) or idling.
        /// </summary>
        public static Intent Think(World world, int index, float dt)
        {
            ref var h = ref world._elbevo[index];
            ref var ai = ref h._hellmetAi;
            bool botBase = world.IsBot(h._baseId);
            var intent = new Intent { _tick = world._tick };

            int enemy = NearestEnemy(world, h, AggroRange);
            ai._playerInAggroRange = enemy >= 0;
            if (enemy >= 0)
            {
                ai._combatState = CombatState.Engage;
                // Grows only while an enemy stays in range; it is cleared as soon as none is.
                ai._combatTimer += dt;
                intent._carry = h._carryingBoxId != 0;
                var at = world._elbevo[enemy]._position;
                return Attack(world, ref h, intent, new Vector2(at.X, at.Z), 0f);
            }
            ai._combatState = CombatState.None;
            ai._combatTimer = 0f;

            if (h._weaponType == WeaponType.None && h._carryingBoxId == 0 && NearestWeaponItem(world, h, 20f, out var item))
            {
                ai._buildStep = BuildStep.FetchItem;
                return MoveTo(world, ref h, intent, item, 0f);
            }

            // Base ids are index + 1, so the hellmet's base id must lie in 1.._baseCount.
            ref var own = ref world._bases[h._baseId - 1];
            // With the grace end at GraceTicks (4800), armed bots attack from tick 4800 and
            // unarmed ones from tick 6080.
            bool attackTime = botBase && world._tick >= world._houseGraceEndTick &&
                              (h._weaponType != WeaponType.None || world._tick >= world._houseGraceEndTick + UnarmedAttackDelayTicks);
            // A destroyed construction surface ends building at once: a bot base then attacks even
            // inside the grace period, and a player's squad idles.
            if (!own._constructionSurfaceDestroyed && !attackTime)
            {
                ai._baseStep = BaseMoveStep.Build;
                return Build(world, ref h, intent, botBase);
            }
            ai._buildStep = BuildStep.None;
            if (!botBase)
            {
                ai._baseStep = BaseMoveStep.Idle;
                return intent;
            }
            ai._baseStep = BaseMoveStep.Attack;
            return AttackSomething(world, ref h, intent);
        }

        private static Intent Build(World world, ref HellmetState h, Intent intent, bool botBase)
        {
            ref var ai = ref h._hellmetAi;
            int baseIndex = h._baseId - 1;
            ref var own = ref world._bases[baseIndex];
            var pos = Flat(h._position);
            var surface = new Vector2(own._constructionSurface._x, own._constructionSurface._y);
            // Advances a fixed 1/64 per call, whatever dt is.
            ai._buildStepTimer += 1f / 64f;

            if (own._boxOrderType == BoxBuildType.None)
            {
                ai._buildStep = BuildStep.None;
                intent._carry = h._carryingBoxId != 0;
                if (!botBase) return intent;
                intent._switchTask = true;
                intent._buildOrder = ChooseOrder(world, own);
                return intent;
            }
            if (own.OrderComplete())
            {
                Step(ref ai, BuildStep.CashIn);
                // The destroy request starts within 3 units while the walk stops at 2, so it is
                // set on arrival.
                intent._destroy = Vector2.Distance(pos, surface) <= 3f;
                return MoveTo(world, ref h, intent, surface, 2f);
            }
            if (h._carryingBoxId != 0)
            {
                Step(ref ai, BuildStep.CarryBox);
                intent._look = surface - pos;
                // Simulates a throw along the current look; only a box that would land on this
                // base's own platform is let go.
                if (WillLandOnPlatform(world, h, MathF.Atan2(intent._look.X, intent._look.Y), baseIndex))
                {
                    intent._carry = true;
                    return intent;
                }
                // The tiny offset keeps Normalize from getting a zero vector, which gives NaN,
                // when standing on the surface point.
                var toPlatform = Vector2.Normalize(surface - pos + new Vector2(1e-4f, 0f));
                var spot = surface - toPlatform * ThrowDistance;
                // At the throw spot with the throw still missing, walking on towards the surface
                // changes the position for the next simulation.
                return MoveTo(world, ref h, intent, Vector2.Distance(pos, spot) < 0.6f ? surface : spot, 0f);
            }

            Step(ref ai, BuildStep.FetchBox);
            if (h._boxInRangeId != 0)
            {
                intent._carry = true;
                return intent;
            }
            var target = NearestFreeBox(world, pos, out bool found);
            // With no free box and no spawner the target is the own position, so MoveTo returns
            // without a move.
            if (!found && world._boxSpawner.Length > 0) target = NearestSpawner(world, pos);
            return MoveTo(world, ref h, intent, target, 0f);
        }

        private static void Step(ref HellmetAi ai, BuildStep step)
        {
            // The timer measures time in the current step only; re-entering the same step keeps it
            // running.
            if (ai._buildStep != step) ai._buildStepTimer = 0f;
            ai._buildStep = step;
        }

        /// <summary>A weapon while a squad member lacks one, then more hellmets, then explosives.</summary>
        private static BoxBuildType ChooseOrder(World world, in BaseState own)
        {
            // Reused buffer; ids not found among live hellmets are skipped.
            var h = new HellmetState();
            for (int i = 0; i < own._hellmetCount; i++)
                if (world.GetHellmetById(own._hellmetIds[i], ref h) >= 0 && h._weaponType == WeaponType.None)
                    return BoxBuildType.High_Damage;
            return own._hellmetCount < world._maxElbevoPerPlayer ? BoxBuildType.Defensive : BoxBuildType.BouncyShot;
        }

        /// <summary>Enemy towers nearby first, then the nearest standing enemy house, then any enemy hellmet.</summary>
        private static Intent AttackSomething(World world, ref HellmetState h, Intent intent)
        {
            var pos = Flat(h._position);
            // Towers count only within 16 units; unowned, destroyed and allied ones are skipped.
            float best = 16f;
            Vector2? target = null;
            float radius = 0f;
            for (int i = 0; i < world._towerCount; i++)
            {
                var t = world._towers[i];
                float d = Vector2.Distance(pos, Flat(t._position));
                if (t._ownerId == 0 || t._health <= 0 || world.IsAlly(t._ownerId, h._baseId) || d >= best) continue;
                best = d;
                target = Flat(t._position);
                // Distances are taken to the target's edge: 0.8 for a tower, 2 for a house,
                // matching the 4x4 footprint HouseAt uses.
                radius = 0.8f;
            }
            // The house loop runs only when no tower was chosen.
            best = float.MaxValue;
            for (int i = 0; i < world._baseCount && target == null; i++)
            {
                var b = world._bases[i];
                if (!b.HasStandingHouse || world.IsAlly(b._id, h._baseId)) continue;
                var house = new Vector2(b._baseHousePosition._x, b._baseHousePosition._y);
                if (Vector2.Distance(pos, house) < best) { best = Vector2.Distance(pos, house); target = house; radius = 2f; }
            }
            if (target == null)
            {
                int enemy = NearestEnemy(world, h, float.MaxValue);
                if (enemy < 0) return intent;
                target = Flat(world._elbevo[enemy]._position);
            }
            return Attack(world, ref h, intent, target.Value, radius);
        }

        /// <summary>Faces the target and fires in range; melee and distant targets are approached.</summary>
        private static Intent Attack(World world, ref HellmetState h, Intent intent, Vector2 target, float radius)
        {
            var pos = Flat(h._position);
            float range = Simulation.WeaponRange(h._weaponType);
            float distance = Vector2.Distance(pos, target) - radius;
            intent._look = target - pos;
            // Example with range 10: fires from 9 units and stops walking at 6; unarmed hellmets
            // close in to 0.9.
            intent._fire = distance <= range * 0.9f;
            if (distance <= (h._weaponType == WeaponType.None ? 0.9f : range * 0.6f)) return intent;
            return MoveTo(world, ref h, intent, target, 0f);
        }

        /// <summary>Walks along the AI map (re-planned every few ticks) and jumps at steps.</summary>
        private static Intent MoveTo(World world, ref HellmetState h, Intent intent, Vector2 goal, float stop)
        {
            ref var ai = ref h._hellmetAi;
            var pos = Flat(h._position);
            // Recorded even when already within stop.
            ai._placementSpot = goal;
            if (Vector2.Distance(pos, goal) <= stop) return intent;
            // Without an AI map the goal itself is the node. Otherwise re-plan on the staggered
            // tick, when the node is reached, or when the node lies over 4 units further from the
            // goal than the hellmet, as after a goal change.
            if (world._aiMap == null) ai._targetNode = goal;
            else if ((world._tick + h._id) % RepathTicks == 0 || Vector2.Distance(pos, ai._targetNode) < 0.5f ||
                     Vector2.Distance(ai._targetNode, goal) > Vector2.Distance(pos, goal) + 4f)
                ai._targetNode = world._aiMap.NextNode(pos, goal);
            var way = ai._targetNode - pos;
            // A node at the own position falls back to heading straight for the goal; with both
            // zero there is no move.
            if (way.LengthSquared() < 1e-6f) way = goal - pos;
            if (way.LengthSquared() < 1e-6f) return intent;
            var dir = Vector2.Normalize(way);
            intent._move = dir;
            ai._look = intent._look.LengthSquared() > 0f ? intent._look : dir;
            var ahead = pos + dir * 0.8f;
            // Jumps when the ground 0.8 ahead is more than half a unit above the feet.
            intent._jump = world.GetMapHeight(ahead.X, ahead.Y) > h._position.Y + 0.5f;
            return intent;
        }

        private static bool WillLandOnPlatform(World world, in HellmetState h, float yaw, int baseIndex)
        {
            // Yaw 0 points along +Z, the same Atan2(x, z) convention used for facing.
            var forward = new Vector3(MathF.Sin(yaw), 0f, MathF.Cos(yaw));
            var position = h._position + Vector3.UnitY * 1.5f + forward;
            var velocity = forward * 7f + Vector3.UnitY * 8f;
            // At most 256 steps of 1/64, four seconds of flight; a box still airborne then counts
            // as a miss.
            for (int i = 0; i < 256; i++)
                if (Simulation.StepFlight(world, ref position, ref velocity, h._carryingBoxId, 1f / 64f, out int x, out int z, out _))
                    return Simulation.PlatformAt(world, x, z) == baseIndex;
            return false;
        }

        private static int NearestEnemy(World world, in HellmetState h, float range)
        {
            int found = -1;
            // Strict comparison, so a hellmet exactly at range is not found; hellmets in a vehicle
            // are ignored.
            float best = range;
            for (int i = 0; i < world._hellmetCount; i++)
            {
                ref var e = ref world._elbevo[i];
                if (e._health <= 0 || e._vehicleId != 0 || world.IsAlly(e._baseId, h._baseId)) continue;
                float d = Vector3.Distance(e._position, h._position);
                if (d < best) { best = d; found = i; }
            }
            return found;
        }

        private static bool NearestWeaponItem(World world, in HellmetState h, float range, out Vector2 at)
        {
            at = default;
            float best = range;
            for (int i = 0; i < world._itemCount; i++)
            {
                if (Simulation.WeaponOf(world._items[i]._itemType) == WeaponType.None) continue;
                float d = Vector2.Distance(Flat(world._items[i]._position), Flat(h._position));
                if (d < best) { best = d; at = Flat(world._items[i]._position); }
            }
            return best < range;
        }

        /// <summary>The nearest box lying loose outside every platform.</summary>
        private static Vector2 NearestFreeBox(World world, Vector2 from, out bool found)
        {
            var at = from;
            float best = float.MaxValue;
            for (int i = 0; i < world._boxCount; i++)
            {
                var box = world._boxes[i];
                // Skips carried boxes, boxes assigned to a base and boxes still in the air.
                if (box._hellmetId != 0 || box._baseId != 0 || !box._isGrounded) continue;
                if (Simulation.PlatformAt(world, (int)MathF.Floor(box._position.X), (int)MathF.Floor(box._position.Z)) >= 0) continue;
                float d = Vector2.Distance(from, Flat(box._position));
                if (d < best) { best = d; at = Flat(box._position); }
            }
            // With nothing found the returned point is from itself.
            found = best < float.MaxValue;
            return at;
        }

        private static Vector2 NearestSpawner(World world, Vector2 from)
        {
            // Needs at least one spawner; Build checks the length first.
            var at = world._boxSpawner[0];
            foreach (var s in world._boxSpawner)
                if (Vector2.Distance(from, s) < Vector2.Distance(from, at)) at = s;
            return at + new Vector2(0.5f, 0.5f);
        }

        private static Vector2 Flat(Vector3 v) => new Vector2(v.X, v.Z);
    }
}
