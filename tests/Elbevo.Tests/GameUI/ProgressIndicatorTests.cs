using System.IO;
using Elbevo.Services.Implementations;
using Elbevo.Services.Interfaces;
using Elbevo.UI.Components;
using Reflex.Core;
using Reflex.Enums;
using Reflex.Injectors;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Elbevo.Tests.GameUI
{
    public class ProgressIndicatorTests
    {
        private sealed class Installer : IInstaller
        {
            private readonly IProgressIndicator _service;
            public Installer(IProgressIndicator service) => _service = service;
            public void InstallBindings(ContainerBuilder builder) =>
                builder.RegisterFactory(_ => _service, Lifetime.Singleton, Resolution.Lazy);
        }

        [Fact]
        public void ShowAndHideGoThroughTheBootSceneView()
        {
            Driver.DataPath = Path.Combine(Path.GetTempPath(), "elbevo-gameui-" + Path.GetRandomFileName());
            Driver.Start();
            var service = new ProgressIndicatorService();
            Container container = ProjectScope.Init(new Installer(service));

            var go = new GameObject("ProgressIndicator");
            go.SetActive(false);
            go.AddComponent<UIDocument>().visualTreeAsset = Driver.LoadView("ProgressIndicator");
            go.AddComponent<ProgressIndicatorController>();
            GameObjectInjector.InjectRecursive(go, container);
            go.SetActive(true);

            Assert.DoesNotContain("Joining lobby...", Driver.VisibleText());
            service.Show("Joining lobby...");
            Assert.True(service.IsVisible);
            Assert.Contains("Joining lobby...", Driver.VisibleText());

            service.Hide();
            Assert.DoesNotContain("Joining lobby...", Driver.VisibleText());
        }
    }
}
