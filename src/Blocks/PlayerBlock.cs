using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using SynapseGaming.LightingSystem.Core;
using SynapseGaming.LightingSystem.Rendering.Forward;
using SynapseGaming.LightingSystem.Rendering;
using SynapseGaming.LightingSystem;
using SynapseGaming.LightingSystem.Editor;
using PlayerColour = BlockSlider.BlockSlider.PlayerColour;

namespace BlockSlider.Blocks
{
    /// <summary>
    /// The movable blocks used by the players.
    /// </summary>
    class PlayerBlock : UserBlock
    {
        // The movement speed of the players.
        static readonly float movementSpeed = 8f;

        // The models of the crates used by the players.
        static Model[] models;
        /// <summary>
        /// Indexed by (int)PlayerColour, like models, so colour values must run from 0 to 3.
        /// </summary>
        static BaseBlockRenderer[] playerCrates = new BaseBlockRenderer[4];

        PlayerColour playerColour;
        Vector2 destination;
        Vector2 direction;
        Vector2 movingPosition;
        Vector2 aiPosition;
        float moveDuration;
        bool isMoving;
        bool atHome;
        
        /// <summary>
        /// Load required content.
        /// </summary>
        public static new void LoadContent(ContentManager content)
        {
            models = new Model[4];
            models[(int)PlayerColour.Blue] = content.Load<Model>("Models/blue_crate");
            models[(int)PlayerColour.Red] = content.Load<Model>("Models/red_crate");
            models[(int)PlayerColour.Yellow] = content.Load<Model>("Models/yellow_crate");
            models[(int)PlayerColour.Green] = content.Load<Model>("Models/green_crate");

            for (int i = 0; i < playerCrates.Length; ++i)
            {
                // The array starts with null entries, so constructing a PlayerBlock before
                // LoadContent fails at AddBlock. Calling LoadContent again drops any blocks
                // already registered.
                playerCrates[i] = new BaseBlockRenderer(true);
            }
        }

        /// <summary>
        /// Return the model for this instance.
        /// </summary>
        public override Model GetModel()
        {
            // Different models are used for each player.
            return models[(int)playerColour];
        }
        
        /// <summary>
        /// Constructor.
        /// </summary>
        public PlayerBlock(Vector2 position, PlayerColour playerColour)
            :
            base(position)
        {
            this.playerColour = playerColour;
            atHome = false;
            // Each block joins the instanced renderer for its colour.
            playerCrates[(int)playerColour].AddBlock(this);
        }

        public bool AtHome
        {
            get 
            { 
                return atHome;
            }

            set 
            { 
                atHome = value;
                // Only true is acted on; setting false does not make the block visible again.
                if (value)
                {
                    Visible = false;
                    UpdateInstancedData();
                }
            }
        }

        /// <summary>
        /// Find out position in logic terms, as compared to AiPosition which may be different (but similar) for the AI..
        /// </summary>
        public override Vector2 Position
        {
            get
            {
                return base.Position;
            }
                
            set
            {
                base.Position = value;

                // Setting Position also overwrites the AI position, so any AI offset must be
                // reapplied afterwards.
                aiPosition = value;
            }
        }

        /// <summary>
        /// Find out position in AI terms, as compared to Position which may be different (but similar) for the AI.
        /// </summary>
        public Vector2 AiPosition
        {
            get
            {
                return aiPosition;
            }

            set
            {
                aiPosition = value;
            }
        }

        /// <summary>
        /// Get / set the current in-position-transit location.
        /// </summary>
        public Vector2 MovingPosition
        {
            get { return movingPosition; }
            set { movingPosition = value; }
        }

        /// <summary>
        /// Get/set the current move duration.
        /// </summary>
        public float MoveDuration
        {
            get { return moveDuration; }
            set { moveDuration = value; }
        }

        public override bool IsBaseBlock
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Which player is this.
        /// </summary>
        public int PlayerNumber
        {
            get { return (int)playerColour; }
        }

        /// <summary>
        /// Checks if we are moving anywhere.
        /// </summary>
        public bool IsMoving
        {
            get { return isMoving; }
        }

        /// <summary>
        /// Get/set the normalized direction of movement.
        /// </summary>
        public Vector2 Direction
        {
            get { return direction; }
            set { direction = value; }
        }

        /// <summary>
        /// Get/set the target location of movement.
        /// </summary>
        public Vector2 Destination
        {
            get { return destination; }
            set
            {
                destination = value;
                // Reads the current Position, so set Position before Destination. moveDuration is
                // the larger axis distance divided by movementSpeed: from (2, 3) to (2, 7) gives 4
                // / 8 = 0.5 seconds.
                isMoving = Position != destination;
                movingPosition = Position;
                moveDuration = Math.Max(Math.Abs(Position.X - destination.X), Math.Abs(Position.Y - destination.Y));
                moveDuration /= movementSpeed;
            }
        }

        /// <summary>
        /// Allows the game component to update itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        public override void Update(GameTime gameTime)
        {
            if (isMoving)
            {
                // In moving mode, we move along the given vector towards the destination.
                movingPosition += direction * movementSpeed * (float)gameTime.ElapsedGameTime.TotalSeconds;
                RenderPosition = new Vector3(movingPosition.X, 0f, movingPosition.Y);
                
                // Check to see if we've arrived.
                moveDuration -= (float)gameTime.ElapsedGameTime.TotalSeconds;
                if (moveDuration <= 0)
                {
                    // Snaps to the exact destination to absorb any overshoot from the last frame;
                    // this also resets AiPosition.
                    Position = destination;
                    isMoving = false;
                }

                // Scale, in case a mode has obscured it.
                RenderScale = Vector3.One;
            }

            // Base the rest of the update.
            base.Update(gameTime);
        }
        
        /// <summary>
        /// Draw instanced blocks previously added through Draw - do this once per light.
        /// </summary>
        public static void DrawInstanceBlocks(RenderManager renderManager, GameTime gameTime)
        {
            // Draw the players' crates.
            for (int j = 0; j < playerCrates.Length; ++j)
            {
                playerCrates[j].Draw(renderManager, gameTime);
            }
        }

        /// <summary>
        /// Compile the instances in preparation for renderering.
        /// </summary>
        public static void CompileInstances()
        {
            // Compile the players' instances.
            for (int j = 0; j < playerCrates.Length; ++j)
            {
                playerCrates[j].CompileInstances();
            }
        }

        /// <summary>
        /// Clear the instances lists after a draw - should be called after CompleteInstances,
        /// not before.
        /// </summary>
        public static void ClearInstances()
        {
            // Clear each renderer in turn.
            for (int j = 0; j < playerCrates.Length; ++j)
            {
                playerCrates[j].Clear();
            }
        }
    }
}
