/*
 * Represents a player's starting block as a UserBlock drawn with one of four colour models chosen
 * by its PlayerColour. Each instance joins one shared non-instanced renderer on construction.
 * LoadContent creates that renderer, so content must be loaded first, and the static methods draw
 * the renderer and empty it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using SynapseGaming.LightingSystem.Rendering.Forward;
using PlayerColour = BlockSlider.BlockSlider.PlayerColour;

namespace BlockSlider
{
    namespace Blocks
    {
        public class StartBlock : UserBlock
        {
            private static Model[] models;
            static readonly Vector3 LightHeight = new Vector3(0.0f, 1.0f, 0.0f);
            private PlayerColour playerColour;

            static NonInstancedRenderer startRenderer;


            public StartBlock(Vector2 position, PlayerColour playerColour)
                : base(position)
            {
                this.playerColour = playerColour;

                // The block stays queued until ClearNonInstancedBlocks runs; no method here
                // removes a single block.
                startRenderer.Add(this);
            }

            public static void LoadContent(ContentManager content)
            {
                // Four slots are indexed by PlayerColour, and GetModel and PlayerNumber read the
                // same integer, so each colour value must lie in 0 to 3.
                models = new Model[4];

                models[(int)PlayerColour.Blue] = content.Load<Model>("Models/blue_pyramid");
                models[(int)PlayerColour.Red] = content.Load<Model>("Models/red_pyramid");
                models[(int)PlayerColour.Yellow] = content.Load<Model>("Models/yellow_pyramid");
                models[(int)PlayerColour.Green] = content.Load<Model>("Models/green_pyramid");

                startRenderer = new NonInstancedRenderer(4);
            }

            public static void DrawNonInstancedBlocks(RenderManager renderManager, GameTime gameTime)
            {
                startRenderer.Draw(renderManager, gameTime);
            }

            public static void ClearNonInstancedBlocks()
            {
                startRenderer.Clear();
            }

            public override Model GetModel()
            {
                return models[(int)playerColour];
            }

            public override bool IsBaseBlock
            {
                get { return false; }
            }

            /// <summary>
            /// Exposes the colour's integer value as the player number; for example, a colour that
            /// casts to 2 gives player number 2.
            /// </summary>
            public int PlayerNumber
            {
                get { return (int)playerColour; }
            }
        }
    }
}
