/*
 * Batches base blocks into hardware-instanced groups so that many blocks share one draw
 * submission. Blocks are registered with AddBlock, and then CompileInstances splits them into
 * chunks of at most 58. For each chunk it builds one InstancedBlocks from the first block's model
 * and a cloned, skinned lighting effect, and gives every block in the chunk the chunk's matrix
 * array and its slot index in it. Draw submits each group together with its matrix array, so
 * blockInstances and bodyMatrices must stay index-aligned. Clear disposes the groups and empties
 * all three lists, after which blocks must be added and compiled again.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SynapseGaming.LightingSystem.Core;
using SynapseGaming.LightingSystem.Effects.Forward;
using SynapseGaming.LightingSystem.Rendering.Forward;

namespace BlockSlider.Blocks
{
    /// <summary>
    /// A renderer for base blocks. This limits the number of draw calls
    /// needed using hardware instancing.
    /// </summary>
    public class BaseBlockRenderer
    {
        /// <summary>
        /// One instanced group per chunk; entry i is always drawn with bodyMatrices[i].
        /// </summary>
        List<InstancedBlocks> blockInstances;
        List<BaseBlock> blocks;
        /// <summary>
        /// World matrices per group, in the same order as blockInstances; each array is also handed
        /// to every block in its chunk through InstancedMatrixArray.
        /// </summary>
        List<Matrix[]> bodyMatrices;

        /// <summary>
        /// Passed unchanged to every Submit call in Draw.
        /// </summary>
        bool castsShadows;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="castsShadows">Whether to cast shadows or not.</param>
        public BaseBlockRenderer(bool castsShadows)
        {
            blockInstances = new List<InstancedBlocks>();
            blocks = new List<BaseBlock>();
            bodyMatrices = new List<Matrix[]>();
            this.castsShadows = castsShadows;
        }

        /// <summary>
        /// Adds a block to the renderer.
        /// </summary>
        public void AddBlock(BaseBlock block)
        {
            blocks.Add(block);
            // The block is only placed in a group once CompileInstances runs after this.
            block.IsInstanced = true;
        }

        /// <summary>
        /// Clears the renderer.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < blockInstances.Count; ++i)
            {
                // Each group is disposed before its slot is dropped.
                blockInstances[i].Dispose();
                blockInstances[i] = null;
            }

            blockInstances.Clear();

            for (int i = 0; i < blocks.Count; ++i)
            {
                // Only the list slots are emptied; each block keeps its IsInstanced flag and its
                // matrix array and index.
                blocks[i] = null;
            }

            blocks.Clear();

            for (int i = 0; i < bodyMatrices.Count; ++i)
            {
                bodyMatrices[i] = null;
            }

            bodyMatrices.Clear();
        }

        /// <summary>
        /// Compiles all the instances from the set of base blocks.
        /// </summary>
        public void CompileInstances()
        {
            // With no blocks nothing is built, and the blocks[0] lookups below are never reached.
            if (blocks.Count == 0)
            {
                return;
            }

            // Chunk size. For 130 blocks, numberOfCompiles is 2 (116 blocks) and remainingBlocks
            // is 14.
            const int blocksPerInstanceBlock = 58;

            int numberOfCompiles = blocks.Count / blocksPerInstanceBlock;
            int remainingBlocks = blocks.Count % blocksPerInstanceBlock;

            // Every group uses the first block's model and this one cloned effect, so all
            // registered blocks are drawn with that model; Skinned is set on the clone, not on the
            // model's own effect.
            LightingEffect lightingEffect = (LightingEffect)blocks[0].GetModel().Meshes[0].MeshParts[0].Effect.Clone();
            lightingEffect.Skinned = true;

            // Offset of the first block in the current chunk, advanced by 58 after each full
            // chunk.
            int blockIndex = 0;

            for (int i = 0; i < numberOfCompiles; ++i)
            {
                InstancedBlocks instancedBlock = new InstancedBlocks(BlockSlider.RenderManager.GraphicsDeviceManager.GraphicsDevice,
                    blocks[0].GetModel(), blocksPerInstanceBlock, lightingEffect);
                blockInstances.Add(instancedBlock);

                Matrix[] mats = new Matrix[blocksPerInstanceBlock];

                for (int j = 0; j < blocksPerInstanceBlock; ++j)
                {
                    mats[j] = blocks[j + blockIndex].World;
                    blocks[j + blockIndex].InstancedMatrixArray = mats;
                    // Slot j in mats is this block's own matrix, seeded from its current World.
                    blocks[j + blockIndex].InstancedMatrixIndex = j;
                }

                blockIndex += blocksPerInstanceBlock;

                bodyMatrices.Add(mats);
            }

            // The last group is sized to exactly the leftover count; blockIndex here is
            // numberOfCompiles * 58, for example 116 when there are 130 blocks.
            if (remainingBlocks > 0)
            {
                InstancedBlocks instancedBlock = new InstancedBlocks(BlockSlider.RenderManager.GraphicsDeviceManager.GraphicsDevice,
                    blocks[0].GetModel(), remainingBlocks, lightingEffect);
                blockInstances.Add(instancedBlock);

                Matrix[] mats = new Matrix[remainingBlocks];

                for (int i = 0; i < remainingBlocks; ++i)
                {
                    mats[i] = blocks[i + blockIndex].World;
                    blocks[i + blockIndex].InstancedMatrixArray = mats;
                    blocks[i + blockIndex].InstancedMatrixIndex = i;
                }

                bodyMatrices.Add(mats);
            }
        }

        /// <summary>
        /// Draws all the blocks using instancing.
        /// </summary>
        /// <param name="renderManager">The render manager to use for draw calls.</param>
        /// <param name="gameTime">The gametime of the instance.</param>
        public void Draw(RenderManager renderManager, GameTime gameTime)
        {
            // Each CompileInstances call appends groups, so Clear has to run before compiling
            // again, or the earlier groups are drawn as well.
            for (int i = 0; i < blockInstances.Count; ++i)
            {
                // The group transform is the identity, so placement comes only from the per-block
                // matrices; with a single-frame lifespan, the submission has to be repeated every
                // frame for the blocks to stay visible.
                blockInstances[i].Submit(renderManager, Matrix.CreateTranslation(0, 0, 0),
                    bodyMatrices[i], ObjectLifeSpan.Frame, castsShadows);
            }
        }
    }
}
