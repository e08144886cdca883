/*
 * Builds and runs the help-and-options menu screen. Initialise creates a Menu with a heading and
 * four options whose handlers switch the controller to other named screens. Open, Update and Draw
 * pass through to that menu before the base screen runs. Cancel returns to the main menu before a
 * game starts, and to the pause screen otherwise.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BlockSlider.FrontEnd
{
    class HelpAndOptionsScreen : FrontEndScreen
    {
        Menu menu;

        public HelpAndOptionsScreen() : base()
        {
        }

        public override void Initialise(string name, FrontEndController controller)
        {
            base.Initialise(name, controller);

            // Init main menu
            menu = new Menu(controller.CentreOfScreen, Color.White, Color.Red);
            menu.AddMenuHeading("Help & Options");
            menu.AddMenuOption("How to Play", OnHowToPlaySelected);
            menu.AddMenuOption("Options", OnSoundOptionsSelected);
            menu.AddMenuOption("Video Options", OnVideoOptionsSelected);
            menu.AddMenuOption("Credits", OnCreditsSelected);
            // The heading is not selectable, so How to Play gets the first highlight; the Position
            // set that follows relays every label so the menu's top sits half its summed label
            // height (spacing excluded) plus 40 above screen centre.
            menu.HighlightFirstEnabled();

            // Recalculate menu depth
            menu.Position = new Microsoft.Xna.Framework.Vector2(controller.CentreOfScreen.X, controller.CentreOfScreen.Y - (menu.Size.Y / 2.0f) - 40.0f);
        }

        public override void Open()
        {
            // Reapplies the highlight colour to whichever selectable option still carries the
            // highlight flag from the last visit, and clears the flag on the rest, before the base
            // opens the screen.
            menu.HighlightCurrent();
            base.Open();
        }

        public override void Update(GameTime gameTime)
        {
            menu.Update(gameTime);

            base.Update(gameTime);
        }

        public override void Draw(SpriteBatch spriteBatch, GameTime gameTime)
        {
            menu.Draw(spriteBatch, gameTime);

            base.Draw(spriteBatch, gameTime);
        }

        public override void OnCancelSelected(MenuOption option)
        {
            // Only the PreGame state returns to the main menu; every other game state goes to the
            // pause screen.
            if (controller.Logic.AccessGameState == GameLogic.GameState.PreGame)
            {
                this.controller.ShowScreen("mainmenu");
            }
            else
            {
                this.controller.ShowScreen("pause");
            }
        }

        public void OnHowToPlaySelected(MenuOption option)
        {
            HowToPlayScreen howToScreen = (HowToPlayScreen)controller.GetScreen("howtoplay");
            // The how-to-play screen is fetched and given this screen's name before it is shown.
            howToScreen.previousScreen = "helpandoptions";

            this.controller.ShowScreen("howtoplay");
        }

        /// <summary>
        /// Wired to the entry labelled Options; it opens the screen registered as soundoptions.
        /// </summary>
        public void OnSoundOptionsSelected(MenuOption option)
        {
            this.controller.ShowScreen("soundoptions");
        }

        public void OnCreditsSelected(MenuOption option)
        {
            this.controller.ShowScreen("credits");
        }

        public void OnVideoOptionsSelected(MenuOption option)
        {
            this.controller.ShowScreen("videooptions");
        }

    }
}
