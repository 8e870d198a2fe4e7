/*
 * Drives the progress indicator service from the Boot scene's container and checks that its
 * message appears in the visible text and then leaves it.
 */
using Elbevo.Services.Interfaces;
using Xunit;
using static Elbevo.Tests.HostRun;

namespace Elbevo.Tests.GameUI
{
    [Collection("Engine")]
    public class ProgressIndicatorTests
    {
        [Fact]
        public void ShowAndHideGoThroughTheBootSceneView()
        {
            Start();
            var indicator = Service<IProgressIndicator>();
            // Before Show, the message must not be on screen.
            Assert.DoesNotContain("Joining lobby...", Text);

            indicator.Show("Joining lobby...");
            Assert.True(indicator.IsVisible);
            Shows("Joining lobby...");

            indicator.Hide();
            Assert.DoesNotContain("Joining lobby...", Text);
        }
    }
}
