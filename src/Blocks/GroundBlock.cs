/*
 * Draws the board's ground cubes, either through two shared instanced renderers (one for edge
 * blocks, one for the rest) or one at a time with a player-coloured effect while highlighted.
 * LoadContent creates the static models, textures, effects and renderers. It must run before any
 * block is built with the edge flag, because that constructor adds the block to a renderer.
 * Setting Highlight zeroes the block's scale and queues it in the highlight renderer.
 * DrawInstanceBlocks draws all three renderers and then empties that queue.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using SynapseGaming.LightingSystem.Rendering.Forward;
using SynapseGaming.LightingSystem.Effects.Forward;
using SynapseGaming.LightingSystem.Core;
using PlayerColour = BlockSlider.BlockSlider.PlayerColour;

namespace BlockSlider
{
    namespace Blocks
    {
        public class GroundBlock : BaseBlock
        {
            static Model[] models;
            /// <summary>
            /// Holds one effect per player colour, each cloned from the first mesh part of model 0.
            /// All highlighted blocks of a colour share and reconfigure the same instance.
            /// </summary>
            protected static LightingEffect[] highlightEffects;
            static Texture2D[] highlightTextures;
            private bool isEdgeBlock;

            static BaseBlockRenderer baseBlockRenderer;
            static BaseBlockRenderer edgeBlockRenderer;
            static NonInstancedRenderer highlightRenderer;
            public static NonInstancedRenderer HighlightRenderer
            {
                get { return highlightRenderer; }
            }

            public GroundBlock(Vector2 position)
                : base(position)
            {
            }

            /// <summary>
            /// Registers the block with the edge or the base instanced renderer, so that renderer
            /// must already exist. The position-only constructor registers with neither.
            /// </summary>
            public GroundBlock(Vector2 position, bool isEdgeBlock)
                : base(position)
            {
                this.isEdgeBlock = isEdgeBlock;

                if (isEdgeBlock)
                    edgeBlockRenderer.AddBlock(this);
                else
                    baseBlockRenderer.AddBlock(this);
            }

            public static void LoadContent(ContentManager content)
            {
                models = new Model[2];
                models[0] = content.Load<Model>("Models/beige_cube");
                models[1] = content.Load<Model>("Models/beige_cube_top");

                // Both arrays have four slots indexed by PlayerColour, so each colour's integer
                // value must lie in 0 to 3 or these assignments throw.
                highlightTextures = new Texture2D[4];
                highlightTextures[(int)PlayerColour.Blue] = content.Load<Texture2D>("materialsrc/highlight_blue");
                highlightTextures[(int)PlayerColour.Red] = content.Load<Texture2D>("materialsrc/highlight_red");
                highlightTextures[(int)PlayerColour.Yellow] = content.Load<Texture2D>("materialsrc/highlight_yellow");
                highlightTextures[(int)PlayerColour.Green] = content.Load<Texture2D>("materialsrc/highlight_green");
                highlightEffects = new LightingEffect[4];
                for (int i = 0; i < highlightEffects.Length; i++)
                {
                    highlightEffects[i] = (LightingEffect)models[0].Meshes[0].MeshParts[0].Effect.Clone();
                }

                baseBlockRenderer = new BaseBlockRenderer(false);
                edgeBlockRenderer = new BaseBlockRenderer(false);
                highlightRenderer = new NonInstancedRenderer(50);
            }

            /// <summary>
            /// Edge blocks use model 0 and all other blocks use model 1.
            /// </summary>
            public override Model GetModel()
            {
                if (isEdgeBlock)
                    return models[0];
                else
                    return models[1];
            }

            /// <summary>
            /// A highlighted block submits each LightingEffect mesh part separately with its
            /// colour's highlight effect, skipping other parts. An unhighlighted, non-instanced
            /// block submits the whole model with its own effects. An instanced, unhighlighted
            /// block submits nothing here.
            /// </summary>
            public override void Draw(RenderManager renderManager, GameTime gameTime)
            {
                if (IsInstanced && !Highlight)
                    return;

                if (Highlight)
                {
                    for (int meshIndex = 0; meshIndex < GetModel().Meshes.Count; meshIndex++)
                    {
                        ModelMesh mesh = GetModel().Meshes[meshIndex];

                        for (int partIndex = 0; partIndex < mesh.MeshParts.Count; partIndex++)
                        {
                            ModelMeshPart part = mesh.MeshParts[partIndex];

                            if (part.Effect is LightingEffect)
                            {
                                LightingEffect lightingEffect = part.Effect as LightingEffect;

                                if (Highlight)
                                {
                                    // The shared effect is set to this block's colour before every
                                    // submission. The emissive colour comes from
                                    // BlockSlider.playerColours at the same index.
                                    lightingEffect = highlightEffects[(int)HighlightColor];
                                    lightingEffect.EmissiveColor = BlockSlider.playerColours[(int)HighlightColor].ToVector3();
                                    lightingEffect.DiffuseMapTexture = highlightTextures[(int)HighlightColor];
                                }

                                // Scale is one only for this submission and returns to zero
                                // afterwards, matching the zero scale the Highlight setter gives a
                                // highlighted block.
                                this.RenderScale = Vector3.One;

                                // The submission lasts one call, so the block must be drawn again
                                // on every frame it should appear.
                                renderManager.SubmitRenderableObject(GetModel(), mesh, part, lightingEffect, this.World, true, ObjectLifeSpan.OneCall);

                                this.RenderScale = Vector3.Zero;
                            }
                        }
                    }
                }
                else
                    renderManager.SubmitRenderableObject(GetModel(), World, true, ObjectLifeSpan.OneCall);

            }

            public static void DrawInstanceEdgeBlocks(RenderManager renderManager, GameTime gameTime)
            {
                edgeBlockRenderer.Draw(renderManager, gameTime);
            }

            /// <summary>
            /// Draws the base, edge and highlight renderers in that order, then empties the
            /// highlight renderer, so it holds only blocks added since the previous call.
            /// </summary>
            public static void DrawInstanceBlocks(RenderManager renderManager, GameTime gameTime)
            {
                baseBlockRenderer.Draw(renderManager, gameTime);
                edgeBlockRenderer.Draw(renderManager, gameTime);
                highlightRenderer.Draw(renderManager, gameTime);
                highlightRenderer.Clear();
            }

            public static void ClearInstances()
            {
                baseBlockRenderer.Clear();
                edgeBlockRenderer.Clear();
            }

            public static void CompileInstances()
            {
                baseBlockRenderer.CompileInstances();
                edgeBlockRenderer.CompileInstances();
            }

            public override bool IsBaseBlock
            {
                get { return true; }
            }

            /// <summary>
            /// Acts only when the value changes, so assigning the same value again does not queue
            /// the block twice. Turning it on zeroes RenderScale and queues the block, turning it
            /// off restores a scale of one, and either way UpdateInstancedData follows the new
            /// scale.
            /// </summary>
            public override bool Highlight
            {
                get
                {
                    return base.Highlight;
                }
                set
                {
                    if (value != base.Highlight)
                    {
                        base.Highlight = value;

                        if (value)
                        {
                            this.RenderScale = Vector3.Zero;
                            highlightRenderer.Add(this);
                        }
                        else
                        {
                            this.RenderScale = Vector3.One;
                        }

                        UpdateInstancedData();
                    }
                }
            }
        }
    }
}
