using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

using BlockSlider.Blocks;
using static BlockSlider.GameLogic;

using SynapseGaming.LightingSystem.Rendering;
using SynapseGaming.LightingSystem.Rendering.Forward;
using SynapseGaming.LightingSystem.Core;
using SynapseGaming.LightingSystem.Lights;
using PlayerColour = BlockSlider.BlockSlider.PlayerColour;

namespace BlockSlider
{
    /// <summary>
    /// The player/bot class.
    /// </summary>
    class Player : GObject
    {
        private GameSetup           gameSetup;

        // This player is a network player.
        private bool                remotePlayer;

        // A player number [1..3] - used to ID the player uniquely on the network.
        private byte                networkID;

        // List of building blocks available to this player. 
        // This starts off with a single start block, but more building blocks 
        // are added as the player completes more goals. Building blocks are never 
        // removed from this list (so both UserBlocks and PlayerBlocks have the same 
        // subset at the end of a game).
        private List<UserBlock>     userBlocks;
        /// <summary>
        /// This holds the same blocks as userBlocks except the start block. AddBlock adds to both
        /// lists, so they stay in step.
        /// </summary>
        private List<PlayerBlock>   playerBlocks;

        // This played is a fake player that as just being set up.
        // It absorbs any network changes coming in.
        private bool                fakePlayer;

        // This is a local AI player.
        private bool                localAIPlayer;

        // This player is a remote AI player.
        private bool                remoteAIPlayer;

        private bool                readyToPlay;

        private int                 selectedBlock;
        private int                 actionsRemaining;
        private PlayerColour        playerColour;       // indicates colour for move limit.

        /// <summary>
        /// This player is remote.
        /// </summary>
        public bool RemotePlayer
        {
            get { return this.remotePlayer; }
            set { this.remotePlayer = value; }
        }

        /// <summary>
        /// [1,2,3] - my ID
        /// </summary>
        public byte NetworkID
        {
            get { return this.networkID; }
            set { this.networkID = value; }
        }

        public List<UserBlock> UserBlocks
        {
            get { return this.userBlocks; }
        }

        public List<PlayerBlock> PlayerBlocks
        {
            get { return playerBlocks; }
        }


        /// <summary>
        /// A fake player used to set up initial boards as they came in.
        /// </summary>
        public bool FakePlayer
        {
            get { return fakePlayer; }
            set { this.fakePlayer = value; }
        }

        /// <summary>
        /// This is a local AI player.
        /// </summary>
        public bool LocalAIPlayer
        {
            get { return this.localAIPlayer; }
            set { this.localAIPlayer = value; }
        }

        /// <summary>
        /// This is a remote AI player.
        /// </summary>
        public bool RemoteAIPlayer
        {
            get { return this.remoteAIPlayer; }
            set { this.remoteAIPlayer = value; }
        }

        public bool ReadyToPlay
        {
            get { return readyToPlay; }
            set { readyToPlay = value; }
        }

        /// <summary>
        /// Read/write property controlling the actions remaining for this player.
        /// </summary>
        public int ActionsRemaining
        {
            set { actionsRemaining = value; }
            get { return actionsRemaining; }
        }

        public PlayerColour PlayerColour
        {
            get { return playerColour; }
        }


        /// <summary>
        /// Draw the player-specific parts of the game.
        /// </summary>
        public override void Draw( RenderManager renderManager, GameTime gameTime )
        {
            // Draw any moving blocks
            for ( int i = 0; i < playerBlocks.Count; i++ )
            {
                if ( playerBlocks[ i ].IsMoving == true )
                {
                    playerBlocks[ i ].Draw( renderManager, gameTime );
                }
            }
        }

        public override void Update( GameTime gameTime )
        {
            // Update any blocks that are in motion.
            for ( int i = 0; i < playerBlocks.Count; i++ )
            {
                if ( playerBlocks[ i ].IsMoving == true )
                {
                    playerBlocks[ i ].Update( gameTime );
                }
            }
        }

        public int SelectedBlock
        {
            get { return this.selectedBlock; }
            set
            {
                // An index out of range is ignored without error. The old block is deselected
                // before the new one is selected, so only one block shows as selected.
                if ( value >= 0 && value < userBlocks.Count )
                {
                    userBlocks[ selectedBlock ].Selected = false;
                    this.selectedBlock = value;
                    userBlocks[ selectedBlock ].Selected = true;
                }
            }
        }

        public Player( PlayerColour playerColour, StartBlock startBlock, GameSetup gameSetup )
        {
            this.playerColour = playerColour;
            this.gameSetup = gameSetup;
            this.userBlocks = new List<UserBlock>( 8 );
            // The start block is always at index 0. GetStartBlock and SelectCurrentBlock rely on
            // this.
            this.userBlocks.Add( startBlock );
            this.playerBlocks = new List<PlayerBlock>( 7 );
            this.selectedBlock = 0;
            // The move limit comes from the colour's enum value: a colour with value 0 gets 2
            // actions, value 1 gets 3.
            this.actionsRemaining = (int)playerColour + 2;
        }

        /// <summary>
        /// Cycle the selection forward one slot and return the new value.
        /// Skip over players that are at home already, and any start block that
        /// has a player block on it - or if we already have added zero blocks
        /// </summary>
        public int GetNextBlock()
        {
            int initialBlock = selectedBlock;
            int nextBlock = selectedBlock;
            // The loop steps at least once and stops when it wraps back to the starting slot. The
            // starting slot itself is tested last. If nothing is selectable, the selection stays
            // unchanged.
            do
            {
                nextBlock++;
                if ( nextBlock >= userBlocks.Count )
                {
                    nextBlock = 0;
                }

                // Set continue to false if we are NOT in a sstate to exit this update
                bool continueLooking = true;

                // A block that is neither a PlayerBlock nor a StartBlock is always selectable.
                if ( userBlocks[ nextBlock ] is PlayerBlock )
                {
                    PlayerBlock candidateBlock = (PlayerBlock)userBlocks[nextBlock];

                    if ( candidateBlock.AtHome == true )
                        continueLooking = false;

                }
                else if ( userBlocks[ nextBlock ] is StartBlock )
                {
                    StartBlock candidateBlock = (StartBlock)userBlocks[nextBlock];

                    // Conditions in which we cannot use the start block as the selected block
                    if ( playerBlocks.Count() >= gameSetup.totalNumberOfCrates )
                        continueLooking = false;
                    else
                    {
                        // Make sure there is no player block on top
                        for ( int i = 0; i < playerBlocks.Count; i++ )
                        {
                            // The start block can't be chosen while a placed block sits on it.
                            // This is an exact Vector2 comparison.
                            if ( playerBlocks[ i ].Position == candidateBlock.Position )
                                continueLooking = false;
                        }
                    }
                }

                if ( continueLooking == true )
                {
                    return nextBlock;
                }
            }
            while ( nextBlock != initialBlock );

            // We got all the way back to where we started - so there
            // is no available block to select.
            return selectedBlock;
        }

        /// <summary>
        /// Cycle the selection backward one slot and return the new value.
        /// Skip over players that are at home already, and any start block that
        /// has a player block on it - or if we already have added zero blocks
        /// </summary>
        public int GetPreviousBlock()
        {
            int initialBlock = selectedBlock;
            int nextBlock = selectedBlock;
            do
            {
                // This mirrors GetNextBlock, but walks backward and wraps from 0 to the last slot.
                nextBlock--;
                if ( nextBlock < 0 )
                {
                    nextBlock = userBlocks.Count - 1;
                }

                // Set continue to false if we are NOT in a sstate to exit this update
                bool continueLooking = true;

                if ( userBlocks[ nextBlock ] is PlayerBlock )
                {
                    PlayerBlock candidateBlock = (PlayerBlock)userBlocks[nextBlock];

                    if ( candidateBlock.AtHome == true )
                        continueLooking = false;

                }
                else if ( userBlocks[ nextBlock ] is StartBlock )
                {
                    StartBlock candidateBlock = (StartBlock)userBlocks[nextBlock];

                    // Conditions in which we cannot use the start block as the selected block
                    if ( playerBlocks.Count() >= gameSetup.totalNumberOfCrates )
                        continueLooking = false;
                    else
                    {
                        // Make sure there is no player block on top
                        for ( int i = 0; i < playerBlocks.Count; i++ )
                        {
                            if ( playerBlocks[ i ].Position == candidateBlock.Position )
                                continueLooking = false;
                        }
                    }
                }

                if ( continueLooking == true )
                {
                    return nextBlock;
                }
            }
            while ( nextBlock != initialBlock );

            // We got all the way back to where we started - so there
            // is no available block to select.
            return selectedBlock;
        }

        /// <summary>
        /// Add a new movable block to the board for this player.
        /// </summary>
        public void AddBlock( PlayerBlock newBlock )
        {
            // Both lists must take the new block so they keep the same subset.
            playerBlocks.Add( newBlock );
            userBlocks.Add( newBlock );

            // Make the new block the selected one when moves begin.
            this.selectedBlock = userBlocks.Count - 1;
            // Every block is cleared first so that only the new block ends up marked as selected.
            for ( int i = 0; i < userBlocks.Count; i++ )
            {
                userBlocks[ i ].Selected = false;
            }
            userBlocks[ selectedBlock ].Selected = true;
        }

        /// <summary>
        /// Removes a move from the player's move limit tally, returns
        /// true if it was the last move he/she had available
        /// </summary>
        /// <returns>True if the last move has just been spent, otherwise false</returns>
        public bool DecrementActionCount()
        {
            // Further calls keep counting down below zero and keep returning true.
            actionsRemaining--;
            if ( actionsRemaining <= 0 )
                return true;
            else
                return false;
        }

        /// <summary>
        /// Gets the game board position of the selected block.
        /// </summary>
        public Vector2 GetSelectedBlockPosition()
        {
            // selectedBlock stays a valid index because the setter checks the range and blocks are
            // never removed.
            return userBlocks[ selectedBlock ].Position;
        }

        public Vector3 GetSelectedBlockRenderPosition()
        {
            return userBlocks[ selectedBlock ].RenderPosition;
        }

        /// <summary>
        /// A PlayerBlock may be moving
        /// </summary>
        public Vector3 GetMovingBlockRenderPosition()
        {
            for ( int i = 0; i < playerBlocks.Count; i++ )
            {
                if ( playerBlocks[ i ].IsMoving == true )
                {
                    // If several blocks are moving, the first one in the list is used.
                    return playerBlocks[ i ].RenderPosition;
                }
            }
            // When no block is moving this gives Vector3.Zero, which looks the same as a block at
            // the origin.
            return Vector3.Zero;
        }

        /// <summary>
        /// Return true if any block is moving at all
        /// </summary>
        public bool IsMoving()
        {
            for ( int i = 0; i < playerBlocks.Count; i++ )
            {
                if ( playerBlocks[ i ].IsMoving == true )
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Make no block selected.
        /// </summary>
        public void SelectNone()
        {
            for ( int i = 0; i < userBlocks.Count; i++ )
            {
                userBlocks[ i ].Selected = false;
            }
        }

        /// <summary>
        /// If the selected block isat home, select a new one
        /// </summary>
        public void SelectCurrentBlock()
        {
            // Make sure the selected block is available still
            if ( selectedBlock != 0 )
            {
                PlayerBlock testBlock = (PlayerBlock)userBlocks[selectedBlock];
                if ( testBlock.AtHome == true )
                {
                    // This goes through the property so the Selected flags move with the index. If
                    // no block is free, the index stays put.
                    this.SelectedBlock = this.GetNextBlock();
                }
            }
            // This always marks the current slot, even if it is an at-home block that no other
            // block could replace.
            userBlocks[ selectedBlock ].Selected = true;
        }

        public StartBlock GetStartBlock()
        {
            return (StartBlock)userBlocks[ 0 ];
        }

        public int BlocksAtHomeCount()
        {
            int count = 0;
            for ( int i = 0; i < playerBlocks.Count; i++ )
            {
                if ( playerBlocks[ i ].AtHome == true )
                    count++;
            }

            return count;
        }

        /// <summary>
        /// How many blocks at start?
        /// </summary>
        public int BlocksAtStartCount(GameSetup setup)
        {
            // Not the most foolproof method, but it works for now...
            return setup.totalNumberOfCrates - playerBlocks.Count;
        }

        /// <summary>
        /// Complete any moves
        /// </summary>
        public void CompleteMoves()
        {
            // Fast forward aand complete any animation
            for ( int i = 0; i < playerBlocks.Count; i++ )
            {
                if ( playerBlocks[ i ].IsMoving == true )
                {
                    playerBlocks[ i ].MoveDuration = 0.0f;
                }
            }
        }

    }
}
