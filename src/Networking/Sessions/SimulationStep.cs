using Elbevo.Core.ECS;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Networking.Sessions
{
    /// <summary>
    /// Ein Simulationsschritt: Eingabe anwenden, optional Ereignisse übernehmen, Sensoren bauen, die Systeme
    /// durchlaufen, Spawns und Despawns verarbeiten, dann die eigentliche Simulation.
    /// Die Reihenfolge wird hier EINMAL festgeschrieben, damit alle Aufrufer denselben Schritt laufen.
    /// </summary>
    public static class SimulationStep
    {
        public static void Run(
            Simulation simulation,
            IIdProvider idProvider,
            int localPlayerId,
            World world,
            Intent input,
            ITickEventSource eventSource = null)
        {
            // Input is applied first and events after it, so the sensors see both. Spawns and
            // despawns run after the systems and before Simulate. Without an event source, that
            // step is skipped.
            simulation.Decide(world, (byte)localPlayerId, input);
            eventSource?.ApplyEvents(world);
            simulation.BuildSensors(world);
            simulation.System(world);
            idProvider.ProcessSpawnsAndDespawns(world);
            simulation.Simulate(world);
        }
    }
}
