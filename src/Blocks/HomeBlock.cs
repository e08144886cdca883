/*
 * Draws a player's home marker, picking one of four colour models by the block's PlayerColour.
 * Every home block adds itself to one shared non-instanced renderer when constructed, so
 * LoadContent must run first. DrawNonInstancedBlocks draws everything queued, and
 * ClearNonInstancedBlocks empties the queue.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using SynapseGaming.LightingSystem.Rendering.Forward;
using PlayerColour = BlockSlider.BlockSlider.PlayerColour;

namespace BlockSlider
{
    namespace Blocks
    {
        public class HomeBlock : BaseBlock
        {
            private static Model[] models;
            static readonly Vector3 LightHeight = new Vector3(0.0f, 1.0f, 0.0f);
            private PlayerColour playerColour;

            static NonInstancedRenderer homeRenderer;


            public HomeBlock(Vector2 position, PlayerColour playerColour)
                : base(position)
            {
                this.playerColour = playerColour;

                // The block stays queued until ClearNonInstancedBlocks runs; no method here
                // removes a single block.
                homeRenderer.Add(this);
            }

            public static void LoadContent(ContentManager content)
            {
                // Four slots are indexed by PlayerColour, and GetModel reads the same index, so a
                // colour outside 0 to 3 fails either here or there.
                models = new Model[4];

                models[(int)PlayerColour.Blue] = content.Load<Model>("Models/blue_cylinder");
                models[(int)PlayerColour.Red] = content.Load<Model>("Models/red_cylinder");
                models[(int)PlayerColour.Yellow] = content.Load<Model>("Models/yellow_cylinder");
                models[(int)PlayerColour.Green] = content.Load<Model>("Models/green_cylinder");

                homeRenderer = new NonInstancedRenderer(4);
            }

            public override void Draw(RenderManager renderManager, GameTime gameTime)
            {
                base.Draw(renderManager, gameTime);
            }

            public static void DrawNonInstancedBlocks(RenderManager renderManager, GameTime gameTime)
            {
                homeRenderer.Draw(renderManager, gameTime);
            }

            public static void ClearNonInstancedBlocks()
            {
                homeRenderer.Clear();
            }

            public override Model GetModel()
            {
                return models[(int)playerColour];
            }            

            /// <summary>
            /// Reports false, unlike GroundBlock, which reports true.
            /// </summary>
            public override bool IsBaseBlock
            {
                get { return false; }
            }

        }
    }
}
