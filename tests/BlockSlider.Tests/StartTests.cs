using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace BlockSlider.Tests
{
    [Collection("Game")]
    public class StartTests
    {
        readonly GameFixture game;
        public StartTests(GameFixture game) { this.game = game; }

        [Fact]
        public void EnterAtPressStartSelectsTheDeviceAndTheMainMenuStartsAGame()
        {
            // the fixture pressed Enter at "Press Start..." once the logos were done
            Assert.Equal(PlayerIndex.One, game.Do(() => game.Game.SaveDevice.ControllingPlayer));
            game.ToMainMenu();
            game.Do(() => { if (Gamer.SignedInGamers.Count == 0) Guide.ShowSignIn(1, false); });
            game.Do(() => game.MenuOf("mainmenu").HighlightOption(0));
            game.Press(Keys.Enter); // Quick Match, the menu's first item
            game.Until(() => game.Logic.AccessGameState != GameLogic.GameState.PreGame, 300);
        }
    }
}
