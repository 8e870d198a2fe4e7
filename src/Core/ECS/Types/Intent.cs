using System.Numerics;

namespace Elbevo.Core.ECS.Types
{
    /// <summary>
    /// One tick of player input. Move is in world x/z (raw stick in a vehicle), look the aim direction in x/z,
    /// vehicleTop (turret rotate, aim). Carry, switchHellmet, destroy, action and switchTask are one-shots.
    /// </summary>
    public struct Intent
    {
        public int _tick;
        public Vector2 _move;
        public Vector2 _look;
        public Vector2 _vehicleTop;
        public bool _jump;
        public bool _carry;
        public bool _fire;
        public bool _switchHellmet;
        public bool _destroy;
        public bool _action;
        public bool _switchTask;
        public BoxBuildType _buildOrder;

        public Intent(int tick, Vector2 move, Vector2 look, Vector2 vehicleTop, bool jump, bool carry, bool fire,
            bool switchHellmet, bool destroy, bool action, bool switchTask, BoxBuildType buildOrder)
        {
            _tick = tick;
            _move = move;
            _look = look;
            _vehicleTop = vehicleTop;
            _jump = jump;
            _carry = carry;
            _fire = fire;
            _switchHellmet = switchHellmet;
            _destroy = destroy;
            _action = action;
            _switchTask = switchTask;
            _buildOrder = buildOrder;
        }

        /// <summary>The held input (move, look, turret, jump, fire) without the one-shot actions.</summary>
        public Intent WithoutOneShots() =>
            new Intent(_tick, _move, _look, _vehicleTop, _jump, false, _fire, false, false, false, false, BoxBuildType.None);
    }
}
