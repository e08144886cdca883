using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using SynapseGaming.LightingSystem.Core;
using SynapseGaming.LightingSystem.Rendering.Forward;
using SynapseGaming.LightingSystem.Rendering;
using SynapseGaming.LightingSystem;
using SynapseGaming.LightingSystem.Editor;

namespace BlockSlider.Blocks
{
    /// <summary>
    /// A solid block.
    /// </summary>
    public class SolidBlock : BaseBlock
    {
        static Model[] models;
        
        /// <summary>
        /// Used to set the factors for random generation of the solid blocks.
        /// </summary>
        public struct ModelData
        {
            /// <summary>
            /// constructor.
            /// </summary>
            public ModelData(string name, double factor, BaseBlockRenderer blockRenderer, BaseBlockRenderer edgeBlockRenderer)
            {
                this.name = name;
                this.factor = factor;
                this.blockRenderer = blockRenderer;
                this.edgeBlockRenderer = edgeBlockRenderer;
            }

            /// <summary>
            /// The asset name of the model.
            /// </summary>
            public string name;

            /// <summary>
            /// How much to multiply the default (igloo) occurance by.
            /// </summary>
            public double factor;

            /// <summary>
            /// A block renderer for this type of block.
            /// </summary>
            public BaseBlockRenderer blockRenderer;

            /// <summary>
            /// An edge block renderer for this type of block.
            /// </summary>
            public BaseBlockRenderer edgeBlockRenderer;
        };

        // Static data for initialising and randomising the solid blocks.
        static BaseBlockRenderer iglooRenderer = new BaseBlockRenderer(true);
        static BaseBlockRenderer treeRenderer = new BaseBlockRenderer(true);
        static BaseBlockRenderer cabinRenderer = new BaseBlockRenderer(true);
        static BaseBlockRenderer edgeIglooRenderer = new BaseBlockRenderer(true);
        static BaseBlockRenderer edgeTreeRenderer = new BaseBlockRenderer(true);
        static BaseBlockRenderer edgeCabinRenderer = new BaseBlockRenderer(true);
        /// <summary>
        /// The weights 1, 8 and 2 sum to 11, giving igloo 1/11, fir tree 8/11 and log cabin 2/11.
        /// The constructor picks rotation and scale by index 0, 1 and 2, so the entries must keep
        /// this order.
        /// </summary>
        static ModelData[] modelData = new ModelData[] {
            new ModelData("Models/igloo", 1, iglooRenderer, edgeIglooRenderer),
            new ModelData("Models/fir_tree", 8, treeRenderer, edgeTreeRenderer),
            new ModelData("Models/log_cabin", 2, cabinRenderer, edgeCabinRenderer)
        };
        bool visible;
        int modelIndex;

        /// <summary>
        /// Constructor.
        /// </summary>
        public SolidBlock(Vector2 position, bool visible, bool isEdgeBlock)
            :
            base(position)
        {
            this.visible = visible;

            // Randomly select a model to actually use...
            double accumulator = 0;
            modelIndex = -1;
            double total = 0;
            for (int i = 0; i < modelData.Length; ++i)
            {
                total += modelData[i].factor;
            }
            // With a total of 11, a roll of 5.3 passes the igloo (sum 1) and stops at the tree
            // (sum 9).
            double rnd = BlockSlider.Rand.NextDouble() * total;
            for (int i = 0; i < modelData.Length; ++i)
            {
                accumulator += modelData[i].factor;
                if (rnd < accumulator)
                {
                    modelIndex = i;
                    break;
                }
            }
            // Falls back to the last entry if rounding leaves rnd at or above the final sum.
            if (modelIndex < 0)
            {
                modelIndex = modelData.Length - 1;
            }

            // ... and a random orientation and height.
            if (modelIndex != 2)
            {
                // Index 2 is the log cabin; the other models turn to any whole degree from 0 to
                // 359.
                RenderRotation = MathHelper.ToRadians((float)BlockSlider.Rand.Next(360));
            }
            else
            {
                // The cabin kits only fit properly at 90 degree orientations.
                RenderRotation = MathHelper.ToRadians((float)BlockSlider.Rand.Next(4) * 90);
            }
            if (modelIndex == 0)
            {
                // The igloo is not symmetricaly on z.
                RenderScale = new Vector3(0.9f, 1.2f, 0.9f);
            }
            else if (modelIndex == 1)
            {
                // The trees need some height variation.
                float xzHeight = 0.9f + ((float)BlockSlider.Rand.NextDouble() * 0.2f);
                // The xz scale lies in [0.9, 1.1) and the y scale in [0.7, 1.3).
                float yHeight = 0.7f + ((float)BlockSlider.Rand.NextDouble() * 0.6f);
                RenderScale = new Vector3(xzHeight, yHeight, xzHeight);
            }

            // Add us to an instanced renderer.
            if (visible)
            {
                // Invisible blocks join no renderer. Edge blocks use the edge renderer when one
                // exists and otherwise fall back to the normal one.
                if (isEdgeBlock && modelData[modelIndex].edgeBlockRenderer != null)
                {
                    modelData[modelIndex].edgeBlockRenderer.AddBlock(this);
                }
                else if (modelData[modelIndex].blockRenderer != null)
                {
                    modelData[modelIndex].blockRenderer.AddBlock(this);
                }
            }
        }

        /// <summary>
        /// Load required content.
        /// </summary>
        public static new void LoadContent(ContentManager content)
        {
            // models shares modelData's indices, so LoadContent must run before GetModel.
            models = new Model[modelData.Length];
            for (int i = 0; i < modelData.Length; ++i)
            {
                models[i] = content.Load<Model>(modelData[i].name);
            }
        }

        /// <summary>
        /// Return the mode for this instance.
        /// </summary>
        public override Model GetModel()
        {
            return models[modelIndex];
        }

        /// <summary>
        /// Draw the instance using SunBurn and its batched renderers.
        /// </summary>
        public override void Draw(RenderManager renderManager, GameTime gameTime)
        {
            // Blocks created invisible are never drawn here either.
            if (visible)
            {
                // We're inside the batched renderers, so just draw as normal.
                base.Draw(renderManager, gameTime);
            }
        }

        /// <summary>
        /// Draw instanced edge blocks previously added through Draw - do this once per light.
        /// </summary>
        public static void DrawInstanceEdgeBlocks(RenderManager renderManager, GameTime gameTime)
        {
            // Draw each renderer in turn.
            for (int i = 0; i < modelData.Length; ++i)
            {
                if (modelData[i].edgeBlockRenderer != null)
                {
                    modelData[i].edgeBlockRenderer.Draw(renderManager, gameTime);
                }
            }
        }

        /// <summary>
        /// Draw instanced blocks previously added through Draw - do this once per light.
        /// </summary>
        public static void DrawInstanceBlocks(RenderManager renderManager, GameTime gameTime)
        {
            // Draw each renderer in turn.
            for (int i = 0; i < modelData.Length; ++i)
            {
                // This also draws the edge renderers, so it already covers what
                // DrawInstanceEdgeBlocks draws.
                if (modelData[i].blockRenderer != null)
                {
                    modelData[i].blockRenderer.Draw(renderManager, gameTime);
                }
                if (modelData[i].edgeBlockRenderer != null)
                {
                    modelData[i].edgeBlockRenderer.Draw(renderManager, gameTime);
                }
            }
        }

        /// <summary>
        /// Compile the instances in preparation for renderering.
        /// </summary>
        public static void CompileInstances()
        {
            // Compile each renderer in turn.
            for (int i = 0; i < modelData.Length; ++i)
            {
                if (modelData[i].blockRenderer != null)
                {
                    modelData[i].blockRenderer.CompileInstances();
                }
                if (modelData[i].edgeBlockRenderer != null)
                {
                    modelData[i].edgeBlockRenderer.CompileInstances();
                }
            }
        }

        /// <summary>
        /// Clear the instances lists after a draw - should be called after CompleteInstances,
        /// not before.
        /// </summary>
        public static void ClearInstances()
        {
            // Clear each renderer in turn.
            for (int i = 0; i < modelData.Length; ++i)
            {
                if (modelData[i].blockRenderer != null)
                {
                    modelData[i].blockRenderer.Clear();
                }
                if (modelData[i].edgeBlockRenderer != null)
                {
                    modelData[i].edgeBlockRenderer.Clear();
                }
            }
        }

        public override bool IsBaseBlock { get { return false; } }
    };
}
