/*
 * Runs a fixed sequence of tutorial steps over a local match and shows each step's text, input
 * hints and a world marker on the HUD. PrepareWorld is called once on the world to trim each base
 * to one hellmet, lower the target house health and rename the second player. Update is then
 * called repeatedly: it reads the player base (id 1) and the target base (id 2), advances _step
 * while the current step's check passes, and places the marker. Complete ends the sequence and
 * stores completion only on a win.
 */
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking.Types;
using Elbevo.Game;
using Elbevo.Game.Utils;
using Elbevo.Networking.Sessions;
using Elbevo.Services;
using Elbevo.UI;
using Elbevo.UI.Screens;
using System.Collections.Generic;
using System.Numerics;
using UnityEngine;
using UnityEngine.InputSystem;
using Vector3 = UnityEngine.Vector3;

namespace Elbevo.Tutorial
{
    /// <summary>
    /// Guides one normal local match.
    /// </summary>
    public sealed class TutorialDirector
    {
        public const string MapName = "Tutorial";
        /// <summary>
        /// Complete sets this key to 1 in PlayerPrefs only when the player base wins.
        /// </summary>
        public const string CompletedKey = "tutorial.completed";
        public const int MaxTicks = -1;
        private const short TargetHouseHealth = 60;
        private const byte PlayerBaseId = 1;
        private const byte TargetBaseId = 2;
        /// <summary>
        /// This is compared with the horizontal distance from Flat, so height changes alone never
        /// finish the Move step.
        /// </summary>
        private const float MoveDistance = 3f;

        /// <summary>
        /// Order matters: Update advances with _step + 1, Enter numbers steps by their value, and
        /// Done's value (14) is the total shown. Finish has no completion check, so the sequence
        /// stays there until Complete.
        /// </summary>
        private enum Step
        {
            Move, Camera, Pickup, Order, Place, Smash, Weapon, SquadOrder, SquadBuild, Arm, Switch, Target, House, Finish, Done
        }

        /// <summary>
        /// These are the item types FindWeaponItem looks for. A lying item of one of these types
        /// lets Smash finish and gives the Weapon step its marker.
        /// </summary>
        private static readonly HashSet<ItemType> s_weaponItems = new HashSet<ItemType>
        {
            ItemType.FirstAid, ItemType.Granade, ItemType.Rifle1, ItemType.Rifle5, ItemType.Shottgun1, ItemType.Shottgun5
        };

        private readonly IngameHud _hud;
        private System.Numerics.Vector3 _startPosition;
        private bool _hasStart;
        private byte _firstHellmetId;
        /// <summary>
        /// Starts below every step so that the first Update enters Move and shows its text.
        /// </summary>
        private Step _step = (Step)(-1);

        public TutorialDirector(IngameHud hud)
        {
            _hud = hud;
        }

        /// <summary>
        /// True from Switch onward, including Target, House, Finish and Done.
        /// </summary>
        public bool SwitchAllowed => _step >= Step.Switch;

        public void PrepareWorld(World world, int localPlayerId)
        {
            world._houseGraceEndTick = -1;
            world._itemLifetimeTicks = 0;
            world._startElbevo = 1;

            // Removes hellmets from the end of each base's id list until one is left, returning
            // each id. A failed despawn stops trimming for that base.
            for (int baseIndex = 0; baseIndex < world._baseCount; baseIndex++)
                while (world._bases[baseIndex]._hellmetCount > 1)
                {
                    var id = world._bases[baseIndex]._hellmetIds[world._bases[baseIndex]._hellmetCount - 1];
                    if (!world.DespawnHellmet(id))
                        break;
                    world.ReturnFreeId(id);
                }

            for (int baseIndex = 0; baseIndex < world._baseCount; baseIndex++)
                if (world._bases[baseIndex]._id == TargetBaseId)
                    world._bases[baseIndex]._baseHealth = TargetHouseHealth;

            // With no MatchData instance or fewer than two players, the name is left as is.
            // Otherwise the entry at index 1 is changed and stored back into the list.
            var players = MatchData.Instance ? MatchData.Instance.PlayerData : null;
            if (players != null && players.Count >= 2)
            {
                var data = players[1];
                data.Name = Localization.Get("tutorial.target.name");
                players[1] = data;
            }
        }

        public void Update(World world)
        {
            // After Complete sets Done, calls do nothing.
            if (world == null || _step == Step.Done)
                return;

            BaseState playerBase = default;
            world.GetBaseById(PlayerBaseId, ref playerBase);
            BaseState targetBase = default;
            world.GetBaseById(TargetBaseId, ref targetBase);
            bool hasHellmet = TryGetActiveHellmet(world, playerBase, out HellmetState hellmet);

            // Only true on the first call, because Enter never sets a negative step.
            if (_step < 0)
                Enter(Step.Move);

            // The first active hellmet seen becomes the reference: its position for Move and its
            // id for Switch.
            if (hasHellmet && !_hasStart)
            {
                _startPosition = hellmet._position;
                _firstHellmetId = hellmet._id;
                _hasStart = true;
            }

            // If the squad build falls back below two elbevo and the order is no longer Shield,
            // the player is sent back to place that order again.
            if (_step == Step.SquadBuild && playerBase._hellmetCount < 2 && playerBase._boxOrderType != BoxBuildType.Shield)
                Enter(Step.SquadOrder);

            // Several steps can pass in one call when their conditions already hold. For example,
            // with two hellmets already present at SquadOrder, both SquadOrder and SquadBuild pass
            // and Arm is shown. The guard caps this at 12 advances per call.
            for (int guard = 0; guard < 12 && IsDone(world, playerBase, targetBase, hasHellmet, hellmet); guard++)
                Enter(_step + 1);

            // The marker is null for steps without a target, and the camera is null when no
            // CameraManager exists.
            _hud.SetTutorialMarker(MarkerPosition(world, playerBase, targetBase, hasHellmet, hellmet), CameraManager.Instance ? CameraManager.Instance.GameCamera : null);
        }

        public void Complete(MatchResult result)
        {
            // WinnerId is compared with the player base id, so only a win by base 1 is stored; any
            // other result shows the failed text.
            if (result.WinnerId == PlayerBaseId)
            {
                PlayerPrefs.SetInt(CompletedKey, 1);
                PlayerPrefs.Save();
            }

            _step = Step.Done;
            _hud.SetTutorialMarker(null, null);
            _hud.ShowTutorialDone(Localization.Get(result.WinnerId == PlayerBaseId ? "tutorial.done" : "tutorial.failed"));
        }

        /// <summary>
        /// Shows the step 1-based out of Done's value, so Smash (5) appears as 6 of 14. The text
        /// key comes from the lowercase name, such as tutorial.step.squadbuild. Done is stored but
        /// shows nothing.
        /// </summary>
        private void Enter(Step step)
        {
            _step = step;
            if (step == Step.Done)
                return;

            int number = (int)step;
            const int total = (int)Step.Done;
            string key = "tutorial.step." + step.ToString().ToLowerInvariant();
            _hud.ShowTutorialStep(number + 1, total, Localization.Get(key), Hints(step));
        }

        /// <summary>
        /// Hint names are input action names, the same kind WasPressed looks up. Weapon and Done
        /// fall to the default and get no hints.
        /// </summary>
        private static IEnumerable<InputHintRow.Hint> Hints(Step step)
        {
            switch (step)
            {
                case Step.Move: return new[] { new InputHintRow.Hint("Move", Localization.Get("help.controls.move")) };
                case Step.Camera: return new[] { new InputHintRow.Hint("RotateCamLeft", Localization.Get("help.controls.rotateleft")), new InputHintRow.Hint("RotateCamRight", Localization.Get("help.controls.rotateright")) };
                case Step.Pickup:
                case Step.Place: return new[] { new InputHintRow.Hint("Carry", Localization.Get("help.build.step.carry")) };
                case Step.Order:
                case Step.SquadOrder: return new[] { new InputHintRow.Hint("SwitchTask", Localization.Get("help.build.step.order")) };
                case Step.Smash: return new[] { new InputHintRow.Hint("Destroy", Localization.Get("help.controls.destroy")) };
                case Step.SquadBuild: return new[] { new InputHintRow.Hint("Carry", Localization.Get("help.build.step.carry")), new InputHintRow.Hint("Destroy", Localization.Get("help.controls.destroy")) };
                case Step.Switch: return new[] { new InputHintRow.Hint("SwitchHellmet", Localization.Get("help.controls.switchhellmet")) };
                case Step.Arm: return new[] { new InputHintRow.Hint("SwitchTask", Localization.Get("help.build.step.order")) };
                case Step.Target:
                case Step.Finish: return new[] { new InputHintRow.Hint("Look", Localization.Get("help.controls.look")), new InputHintRow.Hint("Attack", Localization.Get("help.controls.attack")) };
                case Step.House: return new[] { new InputHintRow.Hint("Attack", Localization.Get("help.controls.attack")) };
                default: return System.Array.Empty<InputHintRow.Hint>();
            }
        }

        /// <summary>
        /// Checks whether the current step's goal holds in this world state. Finish, and any step
        /// without a case, never completes here.
        /// </summary>
        private bool IsDone(World world, BaseState playerBase, BaseState targetBase, bool hasHellmet, HellmetState hellmet)
        {
            switch (_step)
            {
                case Step.Move: return hasHellmet && _hasStart && Flat(hellmet._position - _startPosition) > MoveDistance;
                case Step.Camera: return WasPressed("RotateCamLeft") || WasPressed("RotateCamRight");
                case Step.Pickup: return hasHellmet && hellmet._carryingBoxId != 0;
                case Step.Order: return playerBase._boxOrderType == BoxBuildType.Box;
                case Step.Place: return HasBoxOnPlatform(playerBase);
                // Needs an empty platform plus either a held weapon or a weapon item lying in the
                // world.
                case Step.Smash: return !HasBoxOnPlatform(playerBase) && (HasWeapon(hasHellmet, hellmet) || FindWeaponItem(world, out _));
                case Step.Weapon: return HasWeapon(hasHellmet, hellmet);
                // Two hellmets already present also pass, so a squad built early skips the order.
                case Step.SquadOrder: return playerBase._boxOrderType == BoxBuildType.Shield || playerBase._hellmetCount >= 2;
                case Step.SquadBuild: return playerBase._hellmetCount >= 2;
                case Step.Switch: return hasHellmet && _hasStart && hellmet._id != _firstHellmetId;
                // Passes when no hellmet other than the active one lacks a weapon. With no active
                // hellmet, id 0 is excluded instead.
                case Step.Arm: return playerBase._hellmetCount >= 2 && FindUnarmedHellmet(world, playerBase, hasHellmet ? hellmet._id : (byte)0, out _) == 0;
                case Step.Target: return playerBase._kills >= 1;
                case Step.House: return !targetBase.HasStandingHouse;
                default: return false;
            }
        }

        /// <summary>
        /// Measures from the active hellmet, or from the platform when there is none, and lifts
        /// each target so the marker sits above it.
        /// </summary>
        private Vector3? MarkerPosition(World world, BaseState playerBase, BaseState targetBase, bool hasHellmet, HellmetState hellmet)
        {
            Vector3 from = hasHellmet ? hellmet._position.FromVec3() : Platform(world, playerBase);
            bool carrying = hasHellmet && hellmet._carryingBoxId != 0;
            switch (_step)
            {
                case Step.Pickup: return NearestFreeBox(world, from);
                case Step.Place: return carrying ? Platform(world, playerBase) + Vector3.up * 1.5f : NearestFreeBox(world, from);
                case Step.Smash: return Platform(world, playerBase) + Vector3.up * 1.5f;
                case Step.Weapon: return FindWeaponItem(world, out Vector3 item) ? item + Vector3.up * 1.2f : null;
                case Step.SquadBuild: return carrying || OrderComplete(playerBase) ? Platform(world, playerBase) + Vector3.up * 2.5f : NearestFreeBox(world, from);
                case Step.Arm:
                    if (playerBase._boxOrderType == BoxBuildType.None)
                        return null;
                    return FindUnarmedHellmet(world, playerBase, hasHellmet ? hellmet._id : (byte)0, out Vector3 unarmed) == 0 ? null : unarmed + Vector3.up * 2.4f;
                case Step.Switch: return OtherHellmet(world, playerBase, hasHellmet ? hellmet._id : (byte)0, out Vector3 other) ? other + Vector3.up * 2.4f : null;
                case Step.Target:
                case Step.Finish:
                    return TryGetActiveHellmet(world, targetBase, out HellmetState enemy) ? enemy._position.FromVec3() + Vector3.up * 2.4f : null;
                case Step.House:
                    // The house's 2D position maps to world X and Z, and the height comes from the
                    // map plus 3.2.
                    var house = new Vector3(targetBase._baseHousePosition._x, 0f, targetBase._baseHousePosition._y);
                    house.y = world.GetMapHeight(house.x, house.z) + 3.2f;
                    return house;
                default: return null;
            }
        }

        private static Vector3 Platform(World world, BaseState playerBase)
        {
            // Construction surface coordinates become world X and Z, with Y taken from the map
            // height there.
            short x = playerBase._constructionSurface._x, y = playerBase._constructionSurface._y;
            return new Vector3(x, world.GetMapHeight(x, y), y);
        }

        /// <summary>
        /// Picks the closest box whose hellmet id and base id are both 0, comparing squared
        /// distances. Returns null when there is none.
        /// </summary>
        private static Vector3? NearestFreeBox(World world, Vector3 from)
        {
            Vector3? result = null;
            float nearest = float.MaxValue;
            for (int i = 0; i < world._boxCount; i++)
            {
                var box = world._boxes[i];
                if (box._hellmetId != 0 || box._baseId != 0)
                    continue;
                var position = box._position.FromVec3();
                float distance = (position - from).sqrMagnitude;
                if (distance < nearest)
                {
                    nearest = distance;
                    result = position + Vector3.up * 1.5f;
                }
            }
            return result;
        }

        /// <summary>
        /// Each set bit in the order's mask is a slot index that must hold a nonzero id; for
        /// example, mask 0b101 needs slots 0 and 2 filled. Mask 0 returns false, and the loop stops
        /// at the shorter of the slot array and SlotCount.
        /// </summary>
        private static bool OrderComplete(BaseState playerBase)
        {
            int mask = BaseState.GetOrderSlotMask(playerBase._boxOrderType);
            if (mask == 0)
                return false;
            for (int i = 0; i < playerBase._slots.Length && i < BaseState.SlotCount; i++)
                if ((mask & (1 << i)) != 0 && playerBase._slots[i] == 0)
                    return false;
            return true;
        }

        /// <summary>
        /// Returns the first of the base's hellmets, other than the active one, that the world
        /// lookup still finds (result not -1).
        /// </summary>
        private static bool OtherHellmet(World world, BaseState playerBase, byte activeId, out Vector3 position)
        {
            HellmetState state = default;
            for (int i = 0; i < playerBase._hellmetCount; i++)
            {
                byte id = playerBase._hellmetIds[i];
                if (id != activeId && world.GetHellmetById(id, ref state) != -1)
                {
                    position = state._position.FromVec3();
                    return true;
                }
            }
            position = default;
            return false;
        }

        /// <summary>
        /// Returns the id of the first other hellmet with no weapon, or 0 when there is none.
        /// Callers read 0 as every other hellmet being armed.
        /// </summary>
        private static byte FindUnarmedHellmet(World world, BaseState playerBase, byte activeId, out Vector3 position)
        {
            HellmetState state = default;
            for (int i = 0; i < playerBase._hellmetCount; i++)
                if (playerBase._hellmetIds[i] != activeId && world.GetHellmetById(playerBase._hellmetIds[i], ref state) != -1 && state._weaponType == WeaponType.None)
                {
                    position = state._position.FromVec3();
                    return state._id;
                }
            position = default;
            return 0;
        }

        private static bool HasWeapon(bool hasHellmet, HellmetState hellmet) => hasHellmet && hellmet._weaponType != WeaponType.None;

        private static bool HasBoxOnPlatform(BaseState playerBase)
        {
            foreach (byte id in playerBase._slots)
                if (id != 0)
                    return true;
            return false;
        }

        /// <summary>
        /// A negative index means no active hellmet, and a lookup result of -1 means the id is not
        /// in the world.
        /// </summary>
        private static bool TryGetActiveHellmet(World world, BaseState playerBase, out HellmetState hellmet)
        {
            hellmet = default;
            return playerBase._activeHellmetIndex >= 0 && playerBase._hellmetIds != null && world.GetHellmetById(playerBase._hellmetIds[playerBase._activeHellmetIndex], ref hellmet) != -1;
        }

        /// <summary>
        /// Returns the first matching item in list order, not the nearest one.
        /// </summary>
        private static bool FindWeaponItem(World world, out Vector3 position)
        {
            for (int i = 0; i < world._itemCount; i++)
                if (s_weaponItems.Contains(world._items[i]._itemType))
                {
                    position = world._items[i]._position.FromVec3();
                    return true;
                }
            position = default;
            return false;
        }

        /// <summary>
        /// Measures horizontal length only; for example, a move of (2, 5, 2) gives about 2.83,
        /// which is under MoveDistance.
        /// </summary>
        private static float Flat(System.Numerics.Vector3 value) => Mathf.Sqrt(value.X * value.X + value.Z * value.Z);

        /// <summary>
        /// Reads only the first PlayerInput. WasPressedThisFrame is true only in the frame of the
        /// press, so the Camera step depends on Update running in that frame.
        /// </summary>
        private static bool WasPressed(string action)
        {
            var player = PlayerInput.all.Count > 0 ? PlayerInput.all[0] : null;
            var input = player != null && player.actions != null ? player.actions.FindAction(action) : null;
            return input != null && input.WasPressedThisFrame();
        }
    }
}
