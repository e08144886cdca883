using BlockSlider.FrontEnd;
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
        public void EnterAtPressStartSelectsTheDeviceAndShowsTheMainMenu()
        {
            game.Until(() => game.FrontEnd.CurrentScreen == "mainmenu");
            game.Frames(660); // the logos fade in and out first: Start is read from 10 s on
            game.Press(Keys.Enter);
            game.Frames(60);
            game.Press(Keys.Enter); // Quick Match, the menu's first item: signs in first
            game.Frames(60);
            Assert.Equal(1, game.Do(() => Microsoft.Xna.Framework.GamerServices.Gamer.SignedInGamers.Count));
            game.Press(Keys.Enter);
            game.Until(() => game.Logic.AccessGameState != GameLogic.GameState.PreGame, 300);
        }
    }
}
