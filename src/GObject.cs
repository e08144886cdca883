using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using SynapseGaming.LightingSystem.Rendering;
using SynapseGaming.LightingSystem.Rendering.Forward;
using SynapseGaming.LightingSystem.Core;
using SynapseGaming.LightingSystem.Lights;
using BlockSlider;

namespace BlockSlider
{
    /// <summary>
    /// A base class for objects that get drawn into the scene a la SunBurn.
    /// </summary>
    public class GObject
    {
        // Position of the object that corresponds to its position on the game grid.
        private Vector2 position;

        // Controlling parameters used when rendering.
        private Vector3 renderScale = Vector3.One;
        private Vector3 renderPosition;
        private float renderRotation;

        // The world transformation matrix.
        private Matrix world;

        /// <summary>
        /// A flag set when any of the xform elements change: used to prompt re-calculation of the world transform.
        /// </summary>
        protected bool isDirty = true;

        /// <summary>
        /// False when the render position has been calculated to reflect the board position, or set directly
        /// </summary>
        private bool isGameBoardDirty = true;

        /// <summary>
        /// Draw this object as it should be in the grid world.
        /// </summary>
        public virtual void Draw( RenderManager renderManager, GameTime gameTime )
        {
        }

        /// <summary>
        /// Think about anything you need to update on a ... think.
        /// </summary>
        public virtual void Update( GameTime gameTime )
        {
        }

        /// <summary>
        /// Create a world matrix that encodes the render position, rotation and scale.
        /// </summary>
        public virtual void UpdateWorldTransform()
        {
            // The order is rotate about Y, then scale, then translate. Because translation is
            // last, the position is not scaled or rotated; with a non-uniform scale, scaling
            // happens along the world axes after rotation.
            world = Matrix.CreateRotationY(renderRotation) * Matrix.CreateScale(renderScale) * Matrix.CreateTranslation(renderPosition);
        }

        /// <summary>
        /// Board X maps to render X, and board Y maps to render Z. For example, board (3, 5) gives
        /// (3, 0, 5), or (3, -1, 5) for a base block. This runs only while the board position is
        /// newer than the render position.
        /// </summary>
        private void UpdateRenderPositionFromPosition()
        {
            if (isGameBoardDirty == true)
            {
                renderPosition.X = position.X;
                
                // Yes - we use Z for the Y axis...we are top down after all!
                renderPosition.Z = position.Y;
                // All game board object are at the board level (render level zero, except the base blocks that are embedded into the board.
                renderPosition.Y = 0.0f;
                // Subclasses override IsBaseBlock to sink themselves one unit below the board.
                if (IsBaseBlock)
                {
                    // The actual base block lies in the board - the visible grid board lies just above.
                    renderPosition.Y = -1.0f;
                }
                isGameBoardDirty = false;
                isDirty = true;
            }
        }

        /// <summary>
        /// The game board placement of this object.
        /// </summary>
        public virtual Vector2 Position
        {
            get { return this.position; }
            set
            {
                position = value;
                // The render position is not updated here; it is recalculated on the next read of
                // RenderPosition or World.
                isGameBoardDirty = true;
            }
        }

        /// <summary>
        /// Is this a base block?
        /// </summary>
        public virtual bool IsBaseBlock
        {
            get { return false; }
        }

        public Vector3 RenderPosition
        {
            get 
            { 
                UpdateRenderPositionFromPosition();
                return this.renderPosition; 
            }
            set
            {
                this.renderPosition = value;
                // A directly set render position wins until Position is assigned again.
                isGameBoardDirty = false;
                isDirty = true;
            }
        }

        public float RenderRotation
        {
            get { return this.renderRotation; }
            set
            {
                this.renderRotation = value;
                isDirty = true;
            }
        }

        public Vector3 RenderScale
        {
            get { return this.renderScale; }
            set
            {
                this.renderScale = value;
                isDirty = true;
            }
        }

        /// <summary>
        /// Returns the world transformation matrix.
        /// </summary>
        public Matrix World
        {
            get
            {
                // This must come first, because it can set isDirty, and the matrix below has to
                // include the new position in this same call.
                UpdateRenderPositionFromPosition();
                if (isDirty == true)
                {
                    isDirty = false;
                    isGameBoardDirty = false;
                    UpdateWorldTransform();
                }
                return world;
            }
        }
    }
}
