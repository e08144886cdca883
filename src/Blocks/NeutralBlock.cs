/*
 * Models a neutral block that enters the board at full age, shrinks as its age counts down, and
 * leaves the board when the age reaches zero. All instances share one static model and one static
 * renderer. The constructor registers each new block with that renderer, so LoadContent must run
 * before any block is built, or the shared renderer is still null.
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
    class NeutralBlock : BaseBlock
    {
        private static Model model;
        int maxAge;
        int age;
        bool onBoard;

        private static BaseBlockRenderer neutralBlocks;

        public bool OnBoard
        {
            get { return onBoard; }
            set
            {
                onBoard = value;
                Visible = value;

                // Setting Visible to true has just set the scale to One, and this line replaces it
                // with the full-age size. That is the same scale the Age setter gives when age
                // equals maxAge.
                if (onBoard)
                {
                    age = maxAge;
                    RenderScale = new Vector3(1.2f,1.2f,1.2f);
                }
                else
                {
                    age = -1;
                    // Pushes the hidden block's World into its instance slot now instead of
                    // waiting for Update, under the same conditions UpdateInstancedData checks.
                    UpdateInstancedData();
                }
            }
        }

        public int Age
        {
            get { return age; }
            set
            {
                age = value;

                // At zero or below, the block leaves the board and its age resets to -1. For
                // example, DecrementAge on a block that is off the board takes it to -2, then back
                // to -1.
                if (age <= 0)
                {
                    OnBoard = false;
                }
                else
                {
                    // Example with maxAge 4 and age 2: scale is 0.5, giving a render scale of
                    // (0.95, 0.7, 0.95). Height therefore drops faster than width.
                    float scale = (float)age / (float)maxAge;
                    RenderScale = new Vector3(0.7f + scale*0.5f, 0.2f + scale*1.0f, 0.7f + scale*0.5f);
                }
            }
        }

        public int MaxAge
        {
            get { return maxAge; }
        }

        public void DecrementAge()
        {
            Age = age - 1;
        }

        public static void LoadContent(ContentManager content)
        {
            model = content.Load<Model>("Models/blue_ice_cube");
            neutralBlocks = new BaseBlockRenderer(true);
        }

        public NeutralBlock(Vector2 position, int maxAge)
            : base(position)
        {
            this.maxAge = maxAge;
            age = -1;
            OnBoard = false;

            neutralBlocks.AddBlock(this);
        }

        public static void DrawInstanceBlocks(RenderManager renderManager, GameTime gameTime)
        {
            neutralBlocks.Draw(renderManager, gameTime);
        }

        public static void ClearInstances()
        {
            neutralBlocks.Clear();
        }

        public static void CompileInstances()
        {
            neutralBlocks.CompileInstances();
        }

        public override Model GetModel()
        {
            return model;
        }

        public override bool IsBaseBlock
        {
            get
            {
                return false;
            }
        }
    }
}
