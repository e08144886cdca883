/*
 * Submits one model many times to the forward render manager: for each instance transform, each
 * mesh part of every mesh is submitted once, placed by that transform composed with a shared world
 * matrix. The model and effect are stored at construction and reused for every submission. Dispose
 * drops both references, so Submit must not be called after it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SynapseGaming.LightingSystem.Core;
using SynapseGaming.LightingSystem.Effects.Forward;
using SynapseGaming.LightingSystem.Rendering.Forward;

namespace BlockSlider.Blocks
{
    /// <summary>
    /// A batch of copies of one model, all drawn with the same effect.
    /// </summary>
    public class InstancedBlocks
    {
        private Model model;
        private LightingEffect effect;

        public InstancedBlocks(GraphicsDevice graphicsDevice, Model model, int count, LightingEffect effect)
        {
            this.model = model;
            this.effect = effect;
        }

        /// <summary>
        /// Submits every instance of the model to the render manager.
        /// </summary>
        public void Submit(RenderManager renderManager, Matrix world, Matrix[] instanceTransforms, ObjectLifeSpan lifeSpan, bool castShadows)
        {
            for (int i = 0; i < instanceTransforms.Length; i++)
            {
                // Instance transform first, then world: with XNA's row-vector matrices the
                // instance's own offset and rotation apply before the shared world placement.
                Matrix instanceWorld = instanceTransforms[i] * world;

                for (int meshIndex = 0; meshIndex < model.Meshes.Count; meshIndex++)
                {
                    ModelMesh mesh = model.Meshes[meshIndex];

                    for (int partIndex = 0; partIndex < mesh.MeshParts.Count; partIndex++)
                    {
                        renderManager.SubmitRenderableObject(model, mesh, mesh.MeshParts[partIndex], effect, instanceWorld, castShadows, lifeSpan);
                    }
                }
            }
        }

        public void Dispose()
        {
            model = null;
            effect = null;
        }
    }
}
