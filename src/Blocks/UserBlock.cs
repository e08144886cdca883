/*
 * Adds a selection pulse to a block the players control. While Selected is true, each Update moves
 * RenderScale by a fixed speed times the frame time and bounces it between 0.92 and 1.08.
 */
using SynapseGaming.LightingSystem.Rendering;
using SynapseGaming.LightingSystem.Core;
using SynapseGaming.LightingSystem.Rendering.Forward;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;


namespace BlockSlider.Blocks
{
    /**
     * Class for Blocks that there are a fixed number of, and
     *  can be controlled by the players
     */
    public class UserBlock : BaseBlock
    {
        // how quickly the selection indicator moves
        protected static readonly float selectIndicatorSpeed = 0.375f;

        private bool selected;

        protected float selectIndicatorDirection;

        public bool Selected
        {
            get { return selected; }
            set
            {
                // Setting Selected to either true or false resets RenderScale to One and starts
                // the pulse shrinking. This also replaces the zero scale that Visible = false
                // gives a hidden block.
                selected = value;
                RenderScale = Vector3.One;
                selectIndicatorDirection = -selectIndicatorSpeed;
            }
        }

        public UserBlock(Vector2 position)
            : base(position)
        {
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            // do the animation
            if (Selected)
            {
                // At 0.375 per second, the first shrink from 1.0 to 0.92 takes about 0.21 seconds,
                // and each full sweep between the limits takes about 0.43 seconds. Clamping at
                // each limit stops a long frame from overshooting.
                float scaleStep = selectIndicatorDirection * (float)gameTime.ElapsedGameTime.TotalSeconds;
                RenderScale += new Vector3(scaleStep);
                if (RenderScale.X >= 1.08f)
                {
                    RenderScale = new Vector3(1.08f);
                    selectIndicatorDirection = -selectIndicatorSpeed;
                }
                else if (RenderScale.X <= 0.92f)
                {
                    RenderScale = new Vector3(0.92f);
                    selectIndicatorDirection = selectIndicatorSpeed;
                }
            }
        }
    }
}
