using System.Numerics;

namespace Elbevo.Core.ECS.Ai
{
    /// <summary>
    /// A bot-driven hellmet's memory. _placementSpot is the current goal (x/z), _targetNode the next waypoint,
    /// _targetId the box, item or entity aimed at; timers are in seconds.
    /// </summary>
    public struct HellmetAi
    {
        public BaseMoveStep _baseStep;
        public BuildStep _buildStep;
        public CombatState _combatState;
        public Vector2 _look;
        public Vector2 _placementSpot;
        public Vector2 _targetNode;
        public float _buildStepTimer;
        public float _combatTimer;
        public bool _playerInAggroRange;
        public byte _targetId;
    }
}
