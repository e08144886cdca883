/*
 * Holds the state shared by board blocks: visibility, highlight, and whether the block's World
 * matrix goes into a shared instance array. A non-instanced visible block submits GetModel() with
 * World to the render manager on each Draw. An instanced block skips Draw entirely; on each
 * Update, after the base update, it copies World into its slot of the array given by
 * InstancedMatrixArray and InstancedMatrixIndex. Hiding a block also sets RenderScale to zero.
 */
namespace BlockSlider.Blocks
{
    using global::BlockSlider.FrontEnd;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Content;
    using Microsoft.Xna.Framework.Graphics;
    using SynapseGaming.LightingSystem.Core;
    using SynapseGaming.LightingSystem.Rendering;
    using SynapseGaming.LightingSystem.Rendering.Forward;
    using PlayerColour = global::BlockSlider.BlockSlider.PlayerColour;

    public class BaseBlock : GObject
    {
        private bool highlighted;

        private PlayerColour highlightColor;

        private bool isInstanced = false;
        private Matrix[] instancedMatrixArray = null;
        private int instancedMatrixIndex = -1;
        private bool visible;

        public BaseBlock(Vector2 position)
        {
            Position = position;
            isInstanced = false;
            instancedMatrixArray = null;
            instancedMatrixIndex = -1;
            // Set through the property rather than the field, so the block starts with RenderScale
            // at One.
            Visible = true;
        }

        /// <summary>
        /// This method is static, so a subclass's LoadContent hides it instead of overriding it,
        /// and each class's version must be called by its own class name.
        /// </summary>
        public static void LoadContent(ContentManager content)
        {
        }

        /// <summary>
        /// Returns null here. Draw passes the result straight to SubmitRenderableObject, so
        /// subclasses that draw override it.
        /// </summary>
        public virtual Model GetModel()
        {
            return null;
        }

        public override void Draw(RenderManager renderManager, GameTime gameTime)
        {
            if (isInstanced)
            {
                return;
            }

            // if we are instanced then we will be handled by calling the function DrawInstanced
            // so don't attempt to draw normally
            if (visible)
            {
                renderManager.SubmitRenderableObject(GetModel(), World, true, ObjectLifeSpan.Frame);
            }
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            UpdateInstancedData();
        }

        public void UpdateInstancedData()
        {
            // The write needs all three conditions at once: the inherited dirty flag, IsInstanced
            // and a non-null array. The index is not checked, so whoever assigns the array must
            // also assign an index inside it, because the default of -1 would throw.
            if (this.isDirty && this.IsInstanced)
            {
                if (this.instancedMatrixArray != null)
                {
                    this.instancedMatrixArray[this.instancedMatrixIndex] = World;
                }
            }
        }

        public override bool IsBaseBlock
        {
            get
            {
                return true;
            }
        }

        public virtual bool Highlight
        {
            get
            {
                return highlighted;
            }

            set
            {
                highlighted = value;
            }
        }

        public PlayerColour HighlightColor
        {
            get
            {
                return highlightColor;
            }
            set
            {
                highlightColor = value;
            }
        }

        public bool IsInstanced
        {
            get { return isInstanced; }
            set { isInstanced = value; }
        }


        public Matrix[] InstancedMatrixArray
        {
            get { return instancedMatrixArray; }
            set { instancedMatrixArray = value; }
        }


        public int InstancedMatrixIndex
        {
            get { return instancedMatrixIndex; }
            set { instancedMatrixIndex = value; }
        }

        public virtual bool Visible
        {
            get
            {
                return this.visible;
            }

            // Each assignment replaces whatever RenderScale held before, such as a selection pulse
            // or a neutral block's age-based size.
            set
            {
                this.visible = value;
                if (value)
                {
                    this.RenderScale = Vector3.One;
                }
                else
                {
                    this.RenderScale = Vector3.Zero;
                }
            }
        }
    }
}
