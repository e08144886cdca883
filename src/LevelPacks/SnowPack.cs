/*
 * Supplies snow-themed models through the level pack interface. Static tables pair content names
 * with scale factors and instancing choices, LoadContent fills in their models from the content
 * manager, and the getters hand them out by colour or edge flag. LoadContent must run before any
 * getter, because until then groundBlocks is null and every table entry's model is null. The solid
 * and neutral block getters return no model, only an identity scale and zero rotation.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using SynapseGaming.LightingSystem.Rendering;
using BlockSlider.Blocks;

namespace BlockSlider.LevelPacks {
    class SnowPack : LevelPack {
        #region Data

        /// <summary>
        /// These tables are static, so every SnowPack instance shares the same entries, and
        /// LoadContent on any instance overwrites their model fields.
        /// </summary>
        private static LevelPack.ModelData[] solidBlockData = new ModelData[] {
            new ModelData("Models/igloo", 1.0, ModelData.Instancing.Shadowed, ModelData.Instancing.Shadowed),
            new ModelData("Models/fir_tree", 8, ModelData.Instancing.Shadowed, ModelData.Instancing.Shadowed),
            new ModelData("Models/log_cabin", 2.0, ModelData.Instancing.Shadowed, ModelData.Instancing.Shadowed),
        };

        private static LevelPack.ModelData[] playerBlockData = new ModelData[] {
            new ModelData("Models/blue_crate", 1.0, ModelData.Instancing.Shadowed),
            new ModelData("Models/red_crate", 1.0, ModelData.Instancing.Shadowed),
            new ModelData("Models/yellow_crate", 1.0, ModelData.Instancing.Shadowed),
            new ModelData("Models/green_crate", 1.0, ModelData.Instancing.Shadowed),
        };

        private static LevelPack.ModelData[] groundBlockData = new ModelData[] {
            new ModelData("Models/beige_cube", 1.0, ModelData.Instancing.Shadowed, ModelData.Instancing.None),
            new ModelData("Models/beige_cube_top", 1.0, ModelData.Instancing.None, ModelData.Instancing.UnShadowed),
        };

        #endregion Data

        private Model[] groundBlocks = null;

        public override void LoadContent(ContentManager content) {
            // Ground Blocks
            groundBlocks = new Model[2];
            // Only the two names are read here; the renderers built by these ground entries'
            // constructors are not used in this file.
            groundBlocks[0] = content.Load<Model>(groundBlockData[0].name);
            groundBlocks[1] = content.Load<Model>(groundBlockData[1].name);

            // Solid Blocks
            for (int i = 0; i < solidBlockData.Length; ++i) {
                solidBlockData[i].model = content.Load<Model>(solidBlockData[i].name);
            }

            // Player Blocks
            for (int i = 0; i < playerBlockData.Length; ++i) {
                playerBlockData[i].model = content.Load<Model>(playerBlockData[i].name);
            }
        }

        public override void UnloadContent() {
        }

        public override Model GetModelPlayerCrate(BlockSlider.PlayerColour colour) {
            // Indexes by the colour's numeric value, so the table order must follow the enum
            // order, and a value outside 0 to 3 throws IndexOutOfRangeException.
            return playerBlockData[(int)colour].model;
        }

        public override Model GetModelGroundBlock(bool isEdgeBlock) {
            // Edge tiles get the full cube from entry 0, and inner tiles get the top-only model
            // from entry 1.
            return (isEdgeBlock) ? groundBlocks[0] : groundBlocks[1];
        }

        /// <summary>
        /// Solid blocks are never instanced, because they can be rotated or scaled randomly
        /// </summary>
        public override Model GetModelSolidBlock(bool isEdgeBlock, out float rotation, out Vector3 scale) {
            scale = Vector3.One;
            rotation = 0;

            return null;
        }

        public override Model GetModelNeutralBlock(out float rotation, out Vector3 scale) {
            scale = Vector3.One;
            rotation = 0;

            return null;
        }
    }
}
