using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using SynapseGaming.LightingSystem.Effects;
using SynapseGaming.LightingSystem.Lights;
using SynapseGaming.LightingSystem.Rendering;
using SynapseGaming.LightingSystem.Rendering.Forward;
using SynapseGaming.LightingSystem.Core;
using BlockSlider.Blocks;

namespace BlockSlider
{
    /// <summary>
    /// Board of blocks indexed [x, y]. board holds the top layer, baseBoard holds the ground layer
    /// (EmptyBlock marks holes), and hiddenBlocks keeps whatever board held before a block was
    /// placed over it.
    /// </summary>
    class GameBoard : GObject
    {
        /// <summary>
        /// Sun pitch bounds, in degrees.
        /// </summary>
        static readonly double sunXRotationMin = -50.0, sunXRotationMax = -15.0;

        private BaseBlock[,] board;
        private BaseBlock[,] baseBoard;
        private BaseBlock[,] hiddenBlocks; // Used when a block is being moved, store the block that would have been there in this array.
        /// <summary>
        /// Holds at most 50 cells. highlightCount counts entries added since the last
        /// ClearHighlight(), across several Highlight calls.
        /// </summary>
        private BaseBlock[] highlightList = new BaseBlock[50];
        int highlightCount;

        private LightRig rig;

        private Vector3 renderCentre;

        int width;
        int height;

        private double sunYRotation;
        private double sunXRotation;
        private bool sunXRotationUp;
        private string levelName;

        private PlayerBlock[,] playerBlocks;
        private int[] playerBlockCounts;

        /// <summary>
        /// Each getter throws until its position has been set, so a map without that colour's home
        /// or start tile fails loudly.
        /// </summary>
        private class PlayerData
        {
            private bool hasStartPosition;
            private Vector2 startPosition;
            private bool hasHomePosition;
            private Vector2 homePosition;

            public Vector2 StartPosition
            {
                get
                {
                    if (!hasStartPosition)
                    {
                        throw new Exception("Trying to access the start position of an uninitialised {0} player!");
                    }

                    return startPosition;
                }
                set
                {
                    startPosition = value;
                    hasStartPosition = true;
                }
            }

            public Vector2 HomePosition
            {
                get
                {
                    if (!hasHomePosition)
                    {
                        throw new Exception("Trying to access the home position of an uninitialised {0} player!");
                    }

                    return homePosition;
                }
                set
                {
                    homePosition = value;
                    hasHomePosition = true;
                }
            }
        }

        /// <summary>
        /// Holds all the colour positions, we do not hold these as Dictionary&lt;Vector2&gt; because we need to know if they have been loaded correctly.
        /// </summary>
        Dictionary<BlockSlider.PlayerColour, PlayerData> playerData = new Dictionary<BlockSlider.PlayerColour, PlayerData>();


        public GameBoard()
        {
            width = 0;
            height = 0;
            // Random yaw between 0 and 180 degrees. Pitch starts midway: (-50 + -15) / 2 = -32.5.
            sunYRotation = BlockSlider.Rand.NextDouble() * 180.0;
            sunXRotation = (sunXRotationMin + sunXRotationMax)/ 2.0;
            sunXRotationUp = true;
            levelName = "";

        }

        /// <summary>
        /// Creates a random board for testing purposes.
        /// </summary>
        public void GenerateRandomBoard()
        {
            // Needs board already allocated. A repeated cell is overwritten, so fewer than 30
            // distinct blocks can result.
            for (int r=0; r<30; r++)
            {
                int posx = BlockSlider.Rand.Next(width);
                int posy = BlockSlider.Rand.Next(height);
                board[posx, posy] = new SolidBlock(new Vector2(posx, posy), true, true);
            }
        }


        /// <summary>
        /// Loads the board from the specified file.  See data/maps/readme.txt.
        /// </summary>
        public void LoadBoard(string levelName, string levelRig, string levelEnvironment, ContentManager content)
        {
            this.levelName = levelName;
            // For example, level "Foo" reads "Content/Levels/Foo/Foo.txt".
            string levelFilename = "Levels/" + levelName + "/" + levelName;
            string filename = "Content/" + levelFilename + ".txt";

            // Clear Old
            BlockSlider.RenderManager.LightManager.Clear();

            GroundBlock.ClearInstances();
            SolidBlock.ClearInstances();

            HomeBlock.ClearNonInstancedBlocks();
            StartBlock.ClearNonInstancedBlocks();

            playerData.Clear();

            // Cells are nulled before the arrays are dropped, and the new ones are allocated only
            // after the file has been read.
            if (board != null)
            {
                for (int r = 0; r <= board.GetUpperBound(1); r++)
                {
                    for (int c = 0; c <= board.GetUpperBound(0); c++)
                    {
                        board[c, r] = null;
                        baseBoard[c, r] = null;
                        hiddenBlocks[c, r] = null;
                    }
                }
            }
            board = baseBoard = hiddenBlocks = null;

            if (BlockSlider.Environment != null)
            {
                BlockSlider.Environment.Dispose();
                BlockSlider.Environment = null;
            }

            rig = null;

            // The old scene is cleared before the new rig and environment are loaded; the rig
            // lives for the scene.
            BlockSlider.RenderManager.Clear();

            rig = content.Load<LightRig>(levelRig);
            BlockSlider.RenderManager.LightManager.SubmitLightRig(rig, ObjectLifeSpan.Scene);
            BlockSlider.Environment = content.Load<SceneEnvironment>(levelEnvironment);


            List<string> rows = new List<string>();
            using (StreamReader reader = new StreamReader(TitleContainer.OpenStream(filename)))
            {
                // The first line fixes the width. An empty file gives a null first line, so
                // .Length throws.
                string line = reader.ReadLine();
                width = line.Length;
                while (line != null)
                {
                    rows.Add(line);
                    if (line.Length != width)
                    {
                        throw new Exception(string.Format("The length of line {0} is different from all preceding lines.", rows.Count));
                    }
                    line = reader.ReadLine();
                }
            }
            height = rows.Count;

            board = new BaseBlock[width, height];
            baseBoard = new BaseBlock[width, height];
            hiddenBlocks = new BaseBlock[width, height];

            for (int y = 0; y < height; ++y)
            {
                for (int x = 0; x < width; ++x)
                {
                    char tileType = rows[y][x];
                    bool requiresBaseBlock;
                    // Each bounds test comes before its neighbour read, and || short-circuits, so
                    // rows is never indexed outside the map.
                    bool isEdgeBlock = false;
                    // if any of the 4 neighbours are a space (1 or the board edge (2) then highlight the '.' as edge blocks
                    if (x + 1 >= width || rows[y][x + 1] == ' ' ||
                        y + 1 >= height || rows[y + 1][x] == ' ' ||
                        x - 1 < 0 || rows[y][x - 1] == ' ' ||
                        y - 1 < 0 || rows[y - 1][x] == ' ')
                    {
                        isEdgeBlock = true;
                    }
                    board[x, y] = LoadTile(tileType, x, y, isEdgeBlock, out requiresBaseBlock);

                    if (requiresBaseBlock)
                    {
                        // A space tile gets an EmptyBlock here, which makes OnBoard treat that
                        // cell as off the board.
                        baseBoard[x, y] = new GroundBlock(new Vector2(x, y), isEdgeBlock);
                    }
                    else
                    {
                        baseBoard[x, y] = new EmptyBlock(new Vector2(x, y));
                    }

                    hiddenBlocks[x, y] = null;
                }
            }

            // Instances are compiled only once every block on the board has been created.
            GroundBlock.CompileInstances();
            SolidBlock.CompileInstances();

            renderCentre = Vector3.Zero;
            // For example, a 12 x 8 board gives a centre of (6, 0, 4).
            renderCentre.X = width / 2f;
            renderCentre.Z = height / 2f;

            BlockSlider.Game.SceneWorld = Matrix.CreateScale(0.4f) * Matrix.CreateTranslation(renderCentre);

            // The sea plane is scaled by 100, centred on the board, and lowered 0.5 below it.
            BlockSlider.Game.SeaPlaneMatrix = Matrix.CreateScale(100f) * Matrix.CreateTranslation(renderCentre) * Matrix.CreateTranslation(new Vector3(0, -0.5f, 0));
            BlockSlider.Game.TerrainRingMatrix = Matrix.CreateTranslation(renderCentre);
            BlockSlider.Game.SubmitSeaPlane();

            // Tidy up memory
            GC.Collect();
        }

        /// <summary>
        /// Loads the board using a helper class to generate a map, mainly for testing purposes.
        /// </summary>
        public void CreateBoardWithTileHelper(string tileListFilename)
        {
            // Unlike LoadBoard, this clears no old player data, lights or instances, and it passes
            // every tile as an edge block.
            Helpers.TileHelper tileMap = new Helpers.TileHelper(tileListFilename);
            tileMap.ShuffleTiles(100);
            char[,] tileArray = tileMap.ConvertToBlocks();
            width = tileArray.GetLength(0);
            height = tileArray.GetLength(1);

            board = new BaseBlock[width, height];
            baseBoard = new BaseBlock[width, height];
            hiddenBlocks = new BaseBlock[width, height];

            for (int x = 0; x < tileArray.GetLength(0); x++)
            {
                for (int y = 0; y < tileArray.GetLength(1); y++)
                {
                    bool requiresBaseBlock;
                    board[x, y] = LoadTile(tileArray[x,y], x, y, true, out requiresBaseBlock);

                    if (requiresBaseBlock)
                    {
                        baseBoard[x, y] = new BaseBlock(new Vector2(x, y));
                    }
                    else
                    {
                        baseBoard[x, y] = new EmptyBlock(new Vector2(x, y));
                    }

                    hiddenBlocks[x, y] = null;
                }
            }
        }

        private PlayerData GetOrCreatePlayerData(BlockSlider.PlayerColour playerColour)
        {
            // Created on first use, so a colour's home and start tiles can appear in either order
            // in the map.
            if (!playerData.ContainsKey(playerColour))
            {
                playerData.Add(playerColour, new PlayerData());
            }
            return playerData[playerColour];
        }

        public Vector2 GetPlayerHomePosition(BlockSlider.PlayerColour playerColour)
        {
            // Throws KeyNotFoundException for a colour missing from the map, and PlayerData throws
            // if only its start was set.
            return playerData[playerColour].HomePosition;
        }

        public Vector2 GetPlayerStartPosition(BlockSlider.PlayerColour playerColour)
        {
            return playerData[playerColour].StartPosition;
        }

        private void SetStartPosition(BlockSlider.PlayerColour playerColour, Vector2 position)
        {
            GetOrCreatePlayerData(playerColour).StartPosition = position;
        }

        private void SetHomePosition(BlockSlider.PlayerColour playerColour, Vector2 position)
        {
            GetOrCreatePlayerData(playerColour).HomePosition = position;
        }

        // Maps a character to a tile instance.
        private BaseBlock LoadTile(char tileType, int x, int y, bool isEdgeBlock, out bool requiresBaseBlock)
        {
            Vector2 position = new Vector2(x, y);

            // Every tile except a space sits on a base block.
            requiresBaseBlock = true;

            switch (tileType)
            {
                //tile is a blank tile
                case '.':
                    return new EmptyBlock(position);
                //solid block
                case 'X':
                    return new SolidBlock(position, true, isEdgeBlock);
                //black hole block
                case ' ':
                    // A space is a hole: no base block is made, and baseBoard gets an EmptyBlock.
                    requiresBaseBlock = false;
                    return new SolidBlock(position, false, false);
                //home blocks - position represented by character
                case 'A':
                    // If a letter appears twice, the later cell becomes the stored home position,
                    // but both HomeBlocks stay on the board. The start digits below work the same
                    // way.
                    SetHomePosition(BlockSlider.PlayerColour.Blue, position);
                    return new HomeBlock(position, BlockSlider.PlayerColour.Blue);
                case 'B':
                    SetHomePosition(BlockSlider.PlayerColour.Red, position);
                    return new HomeBlock(position, BlockSlider.PlayerColour.Red);
                case 'C':
                    SetHomePosition(BlockSlider.PlayerColour.Yellow, position);
                    return new HomeBlock(position, BlockSlider.PlayerColour.Yellow);
                case 'D':
                    SetHomePosition(BlockSlider.PlayerColour.Green, position);
                    return new HomeBlock(position, BlockSlider.PlayerColour.Green);

                // Start Positions
                case '1':
                    SetStartPosition(BlockSlider.PlayerColour.Blue, position);
                    return new StartBlock(position, BlockSlider.PlayerColour.Blue);
                case '2':
                    SetStartPosition(BlockSlider.PlayerColour.Red, position);
                    return new StartBlock(position, BlockSlider.PlayerColour.Red);
                case '3':
                    SetStartPosition(BlockSlider.PlayerColour.Yellow, position);
                    return new StartBlock(position, BlockSlider.PlayerColour.Yellow);
                case '4':
                    SetStartPosition(BlockSlider.PlayerColour.Green, position);
                    return new StartBlock(position, BlockSlider.PlayerColour.Green);
                default:
                    // Any other character, including trailing whitespace, stops the load.
                    throw new NotSupportedException(string.Format(
                        "Unsupported tile type character '{0}' at position {1}, {2}.",
                        tileType, x, y));
            }
        }

        /// <summary>
        /// Draws the current state of the game board.
        /// </summary>
        public override void Draw(RenderManager renderManager, GameTime gameTime)
        {
            GroundBlock.DrawInstanceBlocks(renderManager, gameTime);
            SolidBlock.DrawInstanceBlocks(renderManager, gameTime);
            NeutralBlock.DrawInstanceBlocks(renderManager, gameTime);

            // Non-instanced solid blocks
            StartBlock.DrawNonInstancedBlocks(renderManager, gameTime);
            HomeBlock.DrawNonInstancedBlocks(renderManager, gameTime);
        }

        /// <summary>
        /// Edge ground blocks are drawn here, separately from Draw.
        /// </summary>
        public void DrawBase(RenderManager renderManager, GameTime gameTime)
        {
            GroundBlock.DrawInstanceEdgeBlocks(renderManager, gameTime);
        }

        /// <summary>
        /// Updates the game board sun rotations and blocks.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            double sunYScalar = 0 * gameTime.ElapsedGameTime.TotalSeconds;

            sunYRotation += sunYScalar;
            // Pitch moves by the same step as yaw and reverses direction at sunXRotationMin and
            // sunXRotationMax.
            if (sunXRotationUp)
                sunXRotation += sunYScalar;
            else
                sunXRotation -= sunYScalar;

            if (sunXRotation <= sunXRotationMin)
                sunXRotationUp = true;
            if (sunXRotation >= sunXRotationMax)
                sunXRotationUp = false;

            // Requires the loaded rig to have at least two lights in group 0. Light 1 gets the yaw
            // and pitch, converted from degrees to radians.
            rig.LightGroups[0].Lights[1].World = Matrix.CreateFromYawPitchRoll(MathHelper.ToRadians((float)sunYRotation), MathHelper.ToRadians((float)sunXRotation), 0);

            for (int x=0; x<width; x++)
            {
                for (int y=0; y<height; y++)
                {
                    // Every cell in both layers must be non-null; LoadBoard fills them all.
                    baseBoard[x, y].Update(gameTime);
                    board[x, y].Update(gameTime);
                }
            }

        }

        // Position is "legal"
        public bool IsClear(Vector2 position)
        {
            // There is no bounds check, so callers must check bounds first. Only an EmptyBlock
            // counts as clear, so home and start tiles are not.
            return (board[(int)position.X, (int)position.Y] is EmptyBlock);
        }

        // Returns true if the player's start block is not occupied.
        public bool IsStartClear(BlockSlider.PlayerColour playerColour)
        {
            // The cell still holds the StartBlock itself until AddBlock puts a player block over
            // it.
            return (board[(int)playerData[playerColour].StartPosition.X, (int)playerData[playerColour].StartPosition.Y] is StartBlock);
        }

        public bool IsHomePosition(Vector2 position, int playerNumber)
        {
            // playerNumber must match the PlayerColour numbering.
            return (position == playerData[(BlockSlider.PlayerColour)playerNumber].HomePosition);
        }

        /// <summary>
        /// Separated out from loadboard as we won't know about the players till we load the game
        /// </summary>
        public void Init(GameLogic.GameSetup gameSetup)
        {
            // Clear any old setup
            PlayerBlock.ClearInstances();

            // A pool of totalNumberOfCrates hidden blocks for each of the four colours. Colours
            // absent from the map keep null entries.
            playerBlocks = new PlayerBlock[4, gameSetup.totalNumberOfCrates];
            playerBlockCounts = new int[4];

            // Setup the player blocks, and create a collection of 4 positions of the blocks.
            for (int i = 0; i < playerBlocks.GetLength(0); i++)
            {
                playerBlockCounts[i] = 0;
                BlockSlider.PlayerColour playerNumber = (BlockSlider.PlayerColour)i;

                // A colour that has a home tile but no start tile throws here, when StartPosition
                // is read.
                if (playerData.ContainsKey(playerNumber)) // Comparer knows how to compare enum type.
                {
                    int x = (int)playerData[playerNumber].StartPosition.X;
                    int y = (int)playerData[playerNumber].StartPosition.Y;

                    // Templates to clone from in game and board.
                    for (int j = 0; j < playerBlocks.GetLength(1); j++)
                    {
                        playerBlocks[i, j] = new PlayerBlock(new Vector2(x, y), playerNumber);
                        playerBlocks[i, j].Visible = false;
                    }
                }
            }    

            // Now the blocks are in position, create a single instance of all the instanced blocks.
            PlayerBlock.CompileInstances();
        }

        /// <summary>
        /// Adds a new active block to the game
        /// </summary>
        public PlayerBlock AddBlock(BlockSlider.PlayerColour playerColour)
        {
            int x = (int)playerData[playerColour].StartPosition.X;
            int y = (int)playerData[playerColour].StartPosition.Y;

            // Takes the next unused pool block. Calling this more than totalNumberOfCrates times
            // for one colour indexes past the pool and throws.
            PlayerBlock playerBlock = playerBlocks[(int)playerColour, playerBlockCounts[(int)playerColour]];
            playerBlock.Position = new Vector2(x, y);

            // Save the starting position on the board.
            hiddenBlocks[x, y] = board[x, y];
            // Replace it with the player block template.
            board[x, y] = playerBlock;

            // Hide the current tile (replaced with the player block).
            hiddenBlocks[x, y].Visible = false;
            // Show the new player block.
            playerBlock.Visible = true;

            // Track how many blocks have been taken out.
            playerBlockCounts[(int)playerColour]++;
            return playerBlock;
        }

        public void SetBlock(Vector2 position, BaseBlock block)
        {
            // Positions that are off the board or in a hole are ignored.
            if (!OnBoard(position))
                return;

            // Swap the clone template with the position.
            block.Position = position;

            // Save the empty block for future use.
            hiddenBlocks[(int)position.X, (int)position.Y] = board[(int)position.X, (int)position.Y];
            // A second SetBlock on the same cell, without RevertBlock in between, saves the first
            // placed block as the hidden one.
            hiddenBlocks[(int)position.X, (int)position.Y].Visible = false;
            board[(int)position.X, (int)position.Y] = block;
        }
        
        // Puts the original block back.
        public void RevertBlock(Vector2 position)
        {
            if (!OnBoard(position))
                return;
            // Requires an earlier SetBlock or AddBlock on this cell; otherwise the hidden entry is
            // null and the next line throws.
            board[(int)position.X, (int)position.Y] = hiddenBlocks[(int)position.X, (int)position.Y];
            board[(int)position.X, (int)position.Y].Visible = true;        
        }

        // Is within absolute bounds of board
        public bool WithinBoardBounds(Vector2 position)
        {
            // Compares floats, so fractional positions inside the board pass here; callers
            // truncate them with (int).
            if (position.X < 0 || position.X >= width || position.Y < 0 || position.Y >= height)
                return false;
            return true;
        }

        // Is within bounds and visible.
        public bool OnBoard(Vector2 position)
        {
            if (!WithinBoardBounds(position))
                return false;
            // An EmptyBlock in the base layer marks a hole.
            if (baseBoard[(int)position.X, (int)position.Y] is EmptyBlock)
                return false;
            return true;
        }

        // Direction is -1, 0 or 1 - so we can do targetting patterns...
        public bool Highlight(Vector2 startPosition, Vector2 direction, BlockSlider.PlayerColour playerColour, out Vector2 endPosition)
        {
            // Move once in direction, while it doesnt hit a player or the edge, be prepared to move in the same direction (and highlight that too).

            // Add the whole sequence to the highlightList
            Vector2 currentPosition = startPosition;
            // direction must be non-zero. A zero step from a clear cell never advances and keeps
            // adding to highlightList.
            endPosition = startPosition;

            // Running off the board returns false without lighting anything; cells already added
            // stay counted until ClearHighlight().
            while (true)
            {
                currentPosition += direction;

                // We've gone off the edge
                if (!OnBoard(currentPosition))
                {
                    return false;
                }
                else if (IsClear(currentPosition))
                {
                    // The spot is free, highlight.
                    highlightList[highlightCount] = baseBoard[(int)currentPosition.X, (int)currentPosition.Y];
                    highlightCount++;
                }
                else if (currentPosition == playerData[playerColour].HomePosition)
                {
                    // We've hit our home, highlight it AND move through to the block on the other side.
                    highlightList[highlightCount] = baseBoard[(int)currentPosition.X, (int)currentPosition.Y];
                    highlightCount++;

                    // We add a portal effect
                    currentPosition += direction;

                    // If the block after the portal is !IsClear(), it won't be highlighted.
                    break;
                }
                else
                {
                    // We've hit a player, the previous space is our target.
                    break;
                }
            }

            // No movement possible, so the highlight is not valid
            endPosition = currentPosition - direction;
            // Example: from (2, 3) with direction (1, 0), clear cells at (3, 3) and (4, 3), and
            // the home at (5, 3), the cells 3, 4 and 5 are highlighted and the end is (5, 3). If
            // (5, 3) held another block instead, the end would be (4, 3). A block right next to
            // the start gives end == start.
            if (endPosition == startPosition)
            {
                return false;
            }

            // Turn them on....
            for (int i = 0; i < highlightCount; ++i)
            {
                highlightList[i].Highlight = true;
                highlightList[i].HighlightColor = playerColour;
            }
            return true;
        }

        /// <summary>
        /// Lights the cell even when it is not a legal target; the return value says whether it is
        /// one. The cell is not added to highlightList, so only ClearHighlight(position) turns it
        /// off.
        /// </summary>
        public bool Highlight(Vector2 position, BlockSlider.PlayerColour playerColour)
        {
            if (!WithinBoardBounds(position))
                return false;
            baseBoard[(int)position.X, (int)position.Y].Highlight = true;
            baseBoard[(int)position.X, (int)position.Y].HighlightColor = playerColour;

            return OnBoard(position) && IsClear(position);
        }

        public void ClearHighlight(Vector2 position)
        {
            if (!WithinBoardBounds(position))
                return;
            baseBoard[(int)position.X, (int)position.Y].Highlight = false;
            GroundBlock.HighlightRenderer.Clear();
        }


        public void ClearHighlight()
        {
            for (int i = 0; i < highlightCount; ++i)
            {
                highlightList[i].Highlight = false;
            }
            highlightCount = 0;
            GroundBlock.HighlightRenderer.Clear();
        }

        // From & To - already highlighted when move started.
        public void StartMove(Vector2 from, Vector2 to, BlockSlider.PlayerColour playerColour)
        {
            // Invalid moves are ignored silently. The target must be clear or the mover's own
            // home.
            if (!OnBoard(from) || !OnBoard(to))
                return;
            if (!(board[(int)from.X, (int)from.Y] is PlayerBlock))
                return;
            if (!(IsClear(to)) && to != playerData[playerColour].HomePosition)
                return;

            // Swap the clone template with the position, save the empty block.
            PlayerBlock playerBlock = (PlayerBlock)board[(int)from.X, (int)from.Y];
            // The tile under the moving block is shown again. The block is not placed at the
            // target here; UpdatePlayerBlockPositions puts it into board as it goes.
            board[(int)from.X, (int)from.Y] = hiddenBlocks[(int)from.X, (int)from.Y];
            board[(int)from.X, (int)from.Y].Visible = true;

            playerBlock.Destination = to;
            playerBlock.Direction = DirectionFromStartAndEnd(from, to);
        }

        /// <summary>
        /// X takes precedence. A diagonal difference of (3, 2) gives (1, 0), and equal points give
        /// zero.
        /// </summary>
        public Vector2 DirectionFromStartAndEnd(Vector2 start, Vector2 end)
        {
            Vector2 vec = end - start;
            Vector2 dir = Vector2.Zero;
            if (vec.X > 0)
                dir.X = 1;
            else if (vec.X < 0)
                dir.X = -1;
            else if (vec.Y > 0)
                dir.Y = 1;
            else if (vec.Y < 0)
                dir.Y = -1;
            return dir;
        }

        /// <summary>
        /// Returns true if any block reached home during this call.
        /// </summary>
        public bool UpdatePlayerBlockPositions(BlockSlider.PlayerColour playerNumber, List<PlayerBlock> blocks)
        {
            bool winner = false;

            for (int i = 0; i < blocks.Count; ++i)
            {
                // Blocks already home are left alone.
                if (blocks[i].AtHome)
                    continue;

                int x = (int)blocks[i].Position.X;
                int y = (int)blocks[i].Position.Y;

                // Change the block being moved, add a clone of whats underneath.
                if (board[x, y] != blocks[i])
                {
                    hiddenBlocks[x, y] = board[x, y];
                    board[x, y] = blocks[i];
                }

                // Check if any blocks have made it home
                if (blocks[i].Position == playerData[(playerNumber)].HomePosition)
                {
                    if (!blocks[i].AtHome)
                    {
                        blocks[i].AtHome = true;
                        winner = true;
                    }
                    // The home tile goes back into board, so the home cell keeps its own block
                    // rather than the player block.
                    board[x, y] = hiddenBlocks[x, y];
                }
            }

            return winner;
        }

        /// <summary>
        /// Only orthogonal neighbours count. Diagonal cells and the same cell are not adjacent.
        /// </summary>
        public bool IsAdjacent(Vector2 pos1, Vector2 pos2)
        {
            // If they have the same x, must also have y +/- 1 to be adjacent
            if (pos1.X == pos2.X)
            {
                if (pos1.Y == pos2.Y-1 || pos1.Y == pos2.Y+1)
                    return true;
            }
            else if (pos1.Y == pos2.Y)
            {
                if (pos1.X == pos2.X-1 || pos1.X == pos2.X+1)
                    return true;
            }
            return false;
        }

        public GObject GetBoardBlock(Vector2 position)
        {
            if (WithinBoardBounds(position))
                return baseBoard[(int)position.X, (int)position.Y];
            return null;
        }

        public GObject GetBlock(Vector2 position)
        {
            if (WithinBoardBounds(position))
                return board[(int)position.X, (int)position.Y];
            return null;
        }

        public BaseBlock GetHiddenBlock(Vector2 position)
        {
            if (WithinBoardBounds(position))
                return hiddenBlocks[(int)position.X, (int)position.Y];
            return null;
        }

        /// <summary>
        /// Throws InvalidCastException while a player block occupies the start cell.
        /// </summary>
        public StartBlock GetStartBlock(BlockSlider.PlayerColour playerNumber)
        {
            // Cast it as a start block
            return (StartBlock)board[(int)playerData[playerNumber].StartPosition.X, (int)playerData[playerNumber].StartPosition.Y];
        }

        // Properties of GameBoard
        public int Height
        {
            get { return height; }
        }

        public int Width
        {
            get { return width; }
        }

        public Vector3 RenderCentre
        {
            get { return renderCentre; }
        }

        public string LevelName
        {
            get { return levelName; }
        }

        /// <summary>
        /// Resets the board to its original state
        /// </summary>
        public void Reset()
        {
            // Loop through whole board
            for (int y = 0; y < height; ++y)
            {
                for (int x = 0; x < width; ++x)
                {
                    // Not a replacement block
                    if (hiddenBlocks[x,y] != null)
                    {
                        // Simulate a block move
                            // Hide the block
                        board[x,y].Visible = false;
                        // The outgoing block is hidden and refreshed before the swap, because
                        // board no longer references it afterwards.
                        board[x,y].UpdateInstancedData();

                            // Replace it with the blank block
                        board[x,y] = hiddenBlocks[x,y];

                            // Show the replacement block
                        board[x,y].Visible = true;
                        board[x,y].UpdateInstancedData();
                    }
                }
            }
        }
    }
}
