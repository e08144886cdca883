/*
 * Represents ground that is drawn only while highlighted. It uses the position-only ground
 * constructor, so it is never added to either instanced block renderer.
 */
using Microsoft.Xna.Framework;
using SynapseGaming.LightingSystem.Rendering.Forward;

namespace BlockSlider
{
    namespace Blocks
    {
        class EmptyBlock : GroundBlock
        {
            public EmptyBlock(Vector2 position)
                : base(position)
            {
            }

            public override void Draw(RenderManager renderManager, GameTime gameTime)
            {
                if (Highlight)
                    base.Draw(renderManager, gameTime);
            }
        }        
    }
}
