using Elbevo.Core.ECS.Ai;
using Elbevo.Core.Networking.Types.Lobby;

namespace Elbevo.Core.ECS.Entities
{
    public partial class World
    {
        /// <summary>Builds the bots' navigation from the height map; clones share it.</summary>
        public void BakeAiMap()
        {
            _aiMap = new AiMap(_heightMap);
        }

        /// <summary>The result the simulation decided (winner 0 = draw); no side effects, stays true once set.</summary>
        public bool TryGetMatchResult(out byte winner, out EndGameReason reason)
        {
            winner = _winnerId;
            reason = _endReason;
            return _endReason != EndGameReason.None;
        }

        /// <summary>One row per base, in base order.</summary>
        public PlayerScore[] BuildScores()
        {
            var scores = new PlayerScore[_baseCount];
            for (int i = 0; i < _baseCount; i++)
                scores[i] = new PlayerScore { _baseId = _bases[i]._id, _kills = _bases[i]._kills, _deaths = _bases[i]._deaths };
            return scores;
        }
    }
}
