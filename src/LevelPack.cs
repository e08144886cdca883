using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using BlockSlider.Blocks;

namespace BlockSlider {
    /// <summary>
    /// Packs hand out models only after LoadContent has run. In SnowPack the getters return null,
    /// or throw, if it has not.
    /// </summary>
    abstract class LevelPack {
        public abstract void LoadContent(ContentManager content);
        public abstract void UnloadContent();

        public abstract Model GetModelPlayerCrate(BlockSlider.PlayerColour colour);
        public abstract Model GetModelGroundBlock(bool isEdgeBlock);

        // Somewhere for the level pack to parse the input "X" into a model, and allow it to specify the rotation and scale
        public abstract Model GetModelSolidBlock(bool isEdgeBlock, out float rotation, out Vector3 scale);

        /// <summary>
        /// Level packs can specify any random, they will be chosen on loading the model.
        /// </summary>
        public abstract Model GetModelNeutralBlock(out float rotation, out Vector3 scale);

        /// <summary>
        /// This class is a simple wrapper for putting together data for instanced models.  There's no point
        /// in storing these as instanced models.  There'd be too many models, loitering in memory.  Instead we store
        /// the blueprint.
        /// </summary>
        public class ModelData {
            /// <summary>
            /// None leaves the matching renderer null. Shadowed and UnShadowed construct
            /// BaseBlockRenderer with true and false.
            /// </summary>
            public enum Instancing { None, Shadowed, UnShadowed };

            public string name;
            public BaseBlockRenderer blockRenderer;
            public BaseBlockRenderer edgeBlockRenderer;
            public double factor;
            public bool alwaysDraw;

            // prevent loading model until required
            public Model model;

            /// <summary>
            /// Four-argument form. Base and edge blocks each get their own renderer, or none, and
            /// alwaysDraw stays false.
            /// </summary>
            public ModelData(string name, double factor,
                Instancing baseInstancing, Instancing edgeInstancing)
            {
                this.name = name;
                this.factor = factor;

                this.blockRenderer = null;
                if (baseInstancing == Instancing.Shadowed)
                {
                    this.blockRenderer = new BaseBlockRenderer(true);
                }
                else if (baseInstancing == Instancing.UnShadowed)
                {
                    this.blockRenderer = new BaseBlockRenderer(false);
                }

                this.edgeBlockRenderer = null;
                if (edgeInstancing == Instancing.Shadowed)
                {
                    this.edgeBlockRenderer = new BaseBlockRenderer(true);
                }
                else if (edgeInstancing == Instancing.UnShadowed)
                {
                    this.edgeBlockRenderer = new BaseBlockRenderer(false);
                }

                this.alwaysDraw = false;

                // Stays null until a pack's LoadContent loads it by name.
                model = null;
            }

            /// <summary>
            /// Single-instancing form. It never creates an edge renderer and sets alwaysDraw to
            /// true.
            /// </summary>
            public ModelData(string name, double factor, Instancing instancing) {
                this.name = name;
                this.factor = factor;

                this.blockRenderer = null;
                if (instancing == Instancing.Shadowed)
                {
                    this.blockRenderer = new BaseBlockRenderer(true);
                }
                else if (instancing == Instancing.UnShadowed)
                {
                    this.blockRenderer = new BaseBlockRenderer(false);
                }

                this.edgeBlockRenderer = null;
                this.alwaysDraw = true;

                model = null;
            }
        }
    }
}
