using Elbevo.Core.Networking;
using Reflex.Core;
using Reflex.Enums;
using UnityEngine;

namespace Elbevo.Services.Installers
{
    /// <summary>
    /// Dependency-Injection-Installer (Reflex) für die Spiel-/Gameplay-Szene.
    /// Registriert die Dienste, die speziell für das aktive Match benötigt werden.
    /// </summary>
    public class GameSceneInstaller : MonoBehaviour, IInstaller
    {
        public void InstallBindings(ContainerBuilder containerBuilder)
        {
            // Lazy singleton: the NetworkManager and its transport are created only on the first
            // resolve from this scene's container.
            containerBuilder.RegisterFactory(c => new NetworkManager(new LiteNetTransport()), Lifetime.Singleton, Resolution.Lazy);
        }
    }
}
