using Microsoft.Xna.Framework;
using Xunit;

namespace BlockSlider.Tests
{
    /// <summary>
    /// This class shares the one GameFixture with the other "Game" tests. xUnit runs a collection's
    /// tests one at a time, so they never drive the game together.
    /// </summary>
    [Collection("Game")]
    public class StartTests
    {
        readonly GameFixture game;
        public StartTests(GameFixture game) { this.game = game; }

        [Fact]
        public void EnterAtPressStartSelectsTheDeviceLoadsTheSettingsAndShowsTheMainMenu()
        {
            // the fixture pressed Enter at "Press Start..." once the logos were done
            Assert.Equal(PlayerIndex.One, game.Do(() => game.Game.SaveDevice.ControllingPlayer));
            game.ToMainMenu();
            // LoadSettings, run once the device is selected, sets the logo moving; then the menu shows and takes input
            Assert.True(game.Do(() => (bool)GameFixture.Field(game.FrontEnd.GetScreen("mainmenu"), "startMovingLogo")));
            game.Until(() => (bool)GameFixture.Field(game.MenuOf("mainmenu"), "enabled"), 300);
        }
    }
}
