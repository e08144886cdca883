using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SynapseGaming.LightingSystem.Core;

namespace BlockSlider.FrontEnd
{
    /// <summary>
    /// The frames per second (fps) counter screen.
    /// </summary>
    class FPSScreen : FrontEndScreen
    {
        /// <summary>
        /// Pre-calculated numbers
        /// </summary>
        static string[] frameCounts = new string[120];

        /// <summary>
        /// Constructor for fps screen.
        /// </summary>
        public FPSScreen() : base()
        {
            for (int lIdx = 0; lIdx < frameCounts.Length; lIdx++)
                frameCounts[lIdx] = string.Format("{0}", lIdx);
        }

        /// <summary>
        /// Initialize the screen.
        /// </summary>
        /// <param name="name">The name of the screen.</param>
        /// <param name="controller">The controller for the screen.</param>
        public override void Initialise(string name, FrontEndController controller)
        {
            fps = new Label("", null, controller.CentreOfScreen);
            base.Initialise(name, controller);
        }

        /// <summary>
        /// Draw routine for the screen.
        /// </summary>
        /// <param name="spriteBatch">The sprite batch to draw the screen to.</param>
        /// <param name="gameTime">The game time value.</param>
        public override void Draw(SpriteBatch spriteBatch, GameTime gameTime)
        {
            // Counted in Draw, so the rate reflects drawn frames, not updates.
            frameCounter++;

            // Rates below 120 reuse the cached strings rather than formatting a new one each
            // frame.
            if (frameRate < frameCounts.Length)
                fps.Text = frameCounts[frameRate];
            else
                fps.Text = string.Format("{0}", frameRate);

            fps.Draw(spriteBatch, gameTime);
            base.Draw(spriteBatch, gameTime);
        }

        Label fps;
        int frameRate;
        int frameCounter;
        TimeSpan elapsedTime = TimeSpan.Zero;

        /// <summary>
        /// Update the screen.
        /// </summary>
        /// <param name="gameTime">The game time.</param>
        public override void Update(GameTime gameTime)
        {
            elapsedTime += gameTime.ElapsedGameTime;

            if (elapsedTime > TimeSpan.FromSeconds(1))
            {
                // Subtracting one second instead of resetting keeps the leftover time, so each
                // window starts where the last ended; 1.02 s elapsed leaves 0.02 s.
                elapsedTime -= TimeSpan.FromSeconds(1);
                // Until the first full second passes, the rate shows 0.
                frameRate = frameCounter;
                frameCounter = 0;
            }

            fps.Update(gameTime);
            base.Update(gameTime);
        }
    }
}
