/*
 * Plans a computer player's turn by pathfinding over a padded byte grid that mirrors the board,
 * and by testing where a neutral block would shorten its own crate routes or lengthen a leading
 * opponent's. The constructor builds the grid, each player's start-to-home route length and the
 * per-stage aggression tables; the Update overloads keep the grid in step with the board. Each
 * DetermineAction_Async call runs one stage of a state machine and returns Thinking until
 * AsynchFinish returns the chosen action and resets to Start. Per crate, StartCrate to EndCrate
 * and EvaluateRoute run in turn, then the ConsiderNastyMove stages; many stages briefly edit grid
 * cells and restore them.
 */
using System;
using System.Diagnostics;

using Microsoft.Xna.Framework;

using BlockSlider;
using BlockSlider.Blocks;
using BlockSlider.Algorithms;
using PlayerColour = BlockSlider.BlockSlider.PlayerColour;



namespace BlockSlider.AI
{
    internal class AIBoard
    {
        //AI Move Return Types
        public enum AIAction
        {
            PlaceNewCrate,
            MoveCrate,
            PlaceNeutralBlock,
            SkipTurn,
            /// <summary>
            /// Returned by every intermediate step of the turn search; AsynchFinish only ever
            /// returns one of the other four values.
            /// </summary>
            Thinking
        }

        #region Constants
        /// <summary>
        /// Size of the per-stage tables maxNastyActions, minimumWorseBy and stageByScore, so
        /// gameStage runs from 0 to 9. fGAME_STAGES is also the timeRemaining threshold below which
        /// AsynchConsiderNastyMove skips the blocking search.
        /// </summary>
        const int iGAME_STAGES = 10;
        const float fGAME_STAGES = (float)iGAME_STAGES; //this has to match
        #endregion

        #region Find Near Clear Cell
        /// <summary>
        /// findClear lists grid offsets nearest first: index 0 is the cell itself, 1 to 8 the ring
        /// around it and 9 to 24 the ring two cells out. Searches bounded by findClearCount cover
        /// both rings, those bounded by findClearCloseCount stop after the first ring, and callers
        /// start at index 1 to skip the centre.
        /// </summary>
        static int findClearCount = 25;
        static int findClearCloseCount = 9;
        static Vector2[] findClear = new Vector2[]
        {
            new Vector2( 0f, 0f),

            new Vector2( 0f,  1f),
            new Vector2( 1f,  1f),
            new Vector2( 1f,  0f),
            new Vector2( 1f, -1f),
            new Vector2( 0f, -1f),
            new Vector2(-1f, -1f),
            new Vector2(-1f,  0f),
            new Vector2(-1f,  1f),

            new Vector2( 0f,  2f),
            new Vector2( 1f,  2f),
            new Vector2( 2f,  2f),
            new Vector2( 2f,  1f),
            new Vector2( 2f,  0f),
            new Vector2( 2f, -1f),
            new Vector2( 2f, -2f),
            new Vector2( 1f, -2f),
            new Vector2( 0f, -2f),
            new Vector2(-1f, -2f),
            new Vector2(-2f, -2f),
            new Vector2(-2f, -1f),
            new Vector2(-2f,  0f),
            new Vector2(-2f,  1f),
            new Vector2(-2f,  2f),
            new Vector2(-1f,  2f)
        };
        #endregion


        //================================================================================
        //class data
        Algorithms.PathFinder routeFinder;
        GameLogic logic;
        /// <summary>
        /// Grid size including a one-cell border on each side, so board cell (x, y) is grid cell (x
        /// + 1, y + 1); grid accesses add 1 and returned action positions subtract it again.
        /// </summary>
        int width, height;
        private GameLogic.GameSetup gameSetup;
        private int aiAggressionLevel; //the higher the value the more aggressive the AI plays
        /// <summary>
        /// Crates needed to win times the average start-to-home route length; the constructor
        /// splits it into ten score steps for stageByScore.
        /// </summary>
        private float completionScore;
        /// <summary>
        /// Index into the per-stage tables, recomputed from a player's score in
        /// AsynchConsiderNastyMoveCalculateScore and then read by the blocking search.
        /// </summary>
        private int gameStage;


        /// <summary>
        /// Assigned at the end of the constructor and set to null by EndGame, so it refers to the
        /// most recently built board while a game runs.
        /// </summary>
        public static AIBoard Instance
        {
            get { return instance; }
        }
        private static AIBoard instance;

        //================================================================================
        //generic data and methods
        public AIBoard(GameBoard newBoard, GameLogic logic, GameLogic.GameSetup gameSetup)
        {
            this.gameSetup = gameSetup;

            this.logic = logic;
            width = newBoard.Width + 2;
            height = newBoard.Height + 2;

            // Cells start at zero, but the loops below write the whole border and every interior
            // cell, so no cell keeps that default.
            byte[,] grid = new byte[width, height];

            //set thte outer edge of the board to permablocked
            for (int y = 0; y < height; y++)
            {
                // The left column and top row get the raw value 2, while the right column and
                // bottom row get PathFinder.NoBoard.
                grid[0, y] = 2;
                grid[newBoard.Width + 1, y] = PathFinder.NoBoard;
            }

            for (int x = 0; x < width; x++)
            {
                grid[x, 0] = 2;
                grid[x, newBoard.Height + 1] = PathFinder.NoBoard;
            }

            //and initialise the rest
            Vector2 p = Vector2.Zero;
            for (int y = 0; y < newBoard.Height; y++)
            {
                for (int x = 0; x < newBoard.Width; x++)
                {
                    p.X = x;
                    p.Y = y;

                    // Positions whose GetBoardBlock is an EmptyBlock become NoBoard;
                    // Update(GameBoard) skips NoBoard cells, so it never reclassifies them. All
                    // other positions start Clear and are classified by the Update call below.
                    if (newBoard.GetBoardBlock(p) is EmptyBlock)
                    {
                        grid[x + 1, y + 1] = PathFinder.NoBoard;
                    }
                    else
                    {
                        grid[x + 1, y + 1] = PathFinder.Clear;
                    }
                }
            }

            routeFinder = new PathFinder(grid);

            // Classifies every playable cell from the live blocks, then forces each player's start
            // and home cell to PermaBlocked.
            Update(newBoard);

            //initial previous positions
            for (int i = 0; i < logic.NumberOfPlayers; i++)
            {
                // Seven slots per player, matching the [4, 7] array; each slot holds that player's
                // start position until AsynchStart records real crate positions.
                for (int j = 0; j < 7; j++)
                {
                    previousCratePositions[i, j] = newBoard.GetPlayerStartPosition((PlayerColour)i);
                }
            }

            // Sets the state machine to Start; its RestoreNeutrals call marks any on-board neutral
            // blocks TempBlocked in the new grid.
            ResetAsync_Action(logic.TurnNumber);
            // Rows for four players of seven crates each; AsynchConsiderNastyMove refills them
            // before every scoring pass.
            for (int i = 0; i < 4; i++)
            {
                cratesDistanceToHome[i] = new int[7];
            }

            // The start-to-home routes below are found with this budget of 5 actions passed to
            // FindPath.
            m_ActionsRemaining = 5;

            float totalCost = 0.0f;
            float averageCost = 0.0f;

            // Measures each player's cheating route from start to home in the shared cheatRouteA
            // buffer; its length becomes that player's baseline crate distance. A player whose
            // start equals its home gets 0, because GetRoute returns an empty route for identical
            // points.
            for (int i = 0; i < logic.NumberOfPlayers; i++)
            {
                Vector2 start = logic.Board.GetPlayerStartPosition((PlayerColour)i);
                Vector2 goal = logic.Board.GetPlayerHomePosition((PlayerColour)i);
                GetRoute(start, goal, true, cheatRouteA);
                costsToGetHomeFromStart[i] = cheatRouteA.Count;
                totalCost += cheatRouteA.Count;
            }

            averageCost = totalCost / (float)logic.NumberOfPlayers;

            //this is the score it needs to get to get all its crates home
            completionScore = gameSetup.cratesToGetHome * averageCost;

            aiAggressionLevel = gameSetup.aiAggressionLevel;

            // Stage 0 allows aggression / 4 nasty actions in integer arithmetic, so aggression 1
            // to 3 allows none at that stage.
            maxNastyActions[0] = aiAggressionLevel / 4;

            // Aggression 0 sets the stage thresholds to int.MaxValue and leaves every
            // maxNastyActions entry at 0, so AsynchConsiderNastyMove always exits at its
            // final-stage check.
            if (aiAggressionLevel == 0)
            {
                stageByScore[0] = int.MaxValue;
                minimumWorseBy[0] = int.MaxValue;
            }
            else
            {
                // How many cells longer a blocked opponent route must become at stage 0. Example:
                // averageCost 20 and aggression 4 give 20 / 3.236 = 6.18, truncated to 6; higher
                // aggression lowers the requirement.
                minimumWorseBy[0] = (int)((averageCost) / ((float)aiAggressionLevel * 0.809));
                stageByScore[0] = 1;
            }

            // Rounded tenth of completionScore; for example 5 crates at average cost 20 give
            // completionScore 100 and scoreStep 10.
            int scoreStep = (int)((completionScore / fGAME_STAGES) + 0.5f);

            for (int i = 1; i < iGAME_STAGES; i++)
            {
                // Allowed nasty actions grow with the stage but never exceed the aggression level;
                // aggression 4 gives 1, 2, 3, 4, 4 and so on for stages 1 to 9.
                maxNastyActions[i] = Math.Min(i * aiAggressionLevel / 4, aiAggressionLevel);

                // Each stage divides the previous requirement by 1.618 and truncates, floored at 1
                // for stages 1 to 4 and at 0 from stage 5. Continuing the example, 6 becomes 3, 1,
                // 1, 1 and then 0, where any strictly longer route qualifies.
                if (i < 5)
                {
                    minimumWorseBy[i] = (int)(Math.Max(minimumWorseBy[i - 1] / 1.618f, 1f));
                }
                else
                {
                    minimumWorseBy[i] = (int)(Math.Max(minimumWorseBy[i - 1] / 1.618f, 0f));
                }

                if (aiAggressionLevel == 0)
                {
                    stageByScore[i] = int.MaxValue;
                }
                else
                {
                    // The product is truncated before dividing by aggression, so the division is
                    // integer. With scoreStep 10 and aggression 4, stage 1 needs (int)12.36 / 4 =
                    // 3 and stage 2 needs 24 / 4 = 6, while stage 0 stays at 1.
                    stageByScore[i] = (int)((float)(scoreStep * i) * 1.236f) / aiAggressionLevel;
                }

            }

            // The buffer is shared with the turn search, so it is emptied once the start-to-home
            // lengths are taken.
            cheatRouteA.Clear();

            // Published only after every table is built.
            instance = this;
        }

        public void EndGame()
        {
            // Clears the static reference only; no other state is touched.
            instance = null;
        }

        /// <summary>
        /// Externally update the grid in the path finder
        /// </summary>
        /// <param name="position"></param>
        /// <param name="value"></param>
        public void Update(Vector2 position, byte value)
        {
            // Writes a raw cell value at a board position, adding the border offset of 1 on each
            // axis.
            routeFinder[(int)position.X + 1, (int)position.Y + 1] = value;
        }

        public void Update(Vector2 position, BaseBlock block)
        {
            // Maps a block to its grid value: EmptyBlock to Clear, PlayerBlock to PlayerBlocked,
            // NeutralBlock to TempBlocked and any other block to PermaBlocked; a null block leaves
            // the cell unchanged.
            if (block == null)
                return;

            if (block is EmptyBlock)
            {
                routeFinder[(int)position.X + 1, (int)position.Y + 1] = PathFinder.Clear;
                return;
            }

            if (block is PlayerBlock)
            {
                routeFinder[(int)position.X + 1, (int)position.Y + 1] = PathFinder.PlayerBlocked;
                return;
            }

            if (block is NeutralBlock)
            {
                routeFinder[(int)position.X + 1, (int)position.Y + 1] = PathFinder.TempBlocked;
                return;
            }

            {
                routeFinder[(int)position.X + 1, (int)position.Y + 1] = PathFinder.PermaBlocked;
                return;
            }
        }

        public void Update(GameBoard currentBoard)
        {
            // Re-reads every playable cell with the same mapping as Update(Vector2, BaseBlock),
            // then overrides each player's start and home cells. Cells holding NoBoard are
            // skipped, including any NoBoard value written by the other overloads.
            Vector2 p = Vector2.Zero;

            for (int y = 0; y < currentBoard.Height; y++)
            {
                for (int x = 0; x < currentBoard.Width; x++)
                {
                    p.X = x;
                    p.Y = y;

                    if (routeFinder[x + 1, y + 1] != PathFinder.NoBoard)
                    {
                        GObject block = currentBoard.GetBlock(p);

                        //if this isn't an unused cell
                        if (block is EmptyBlock)
                        {
                            routeFinder[x + 1, y + 1] = PathFinder.Clear;
                        }
                        else if (block is PlayerBlock)
                        {
                            routeFinder[x + 1, y + 1] = PathFinder.PlayerBlocked;
                        }
                        else if (block is NeutralBlock)
                        {
                            routeFinder[x + 1, y + 1] = PathFinder.TempBlocked;
                        }
                        else
                        {
                            routeFinder[x + 1, y + 1] = PathFinder.PermaBlocked;
                        }
                    }
                }
            }

            // Starts and homes become PermaBlocked after the sweep whatever sits on them;
            // AsynchStartCrate and the EndCrate stage put that value back when a crate sits on the
            // start.
            for (int i = 0; i < logic.NumberOfPlayers; i++)
            {
                Vector2 start = currentBoard.GetPlayerStartPosition((PlayerColour)i);
                Vector2 goal = currentBoard.GetPlayerHomePosition((PlayerColour)i);
                routeFinder[(int)start.X + 1, (int)start.Y + 1] = PathFinder.PermaBlocked;
                routeFinder[(int)goal.X + 1, (int)goal.Y + 1] = PathFinder.PermaBlocked;
            }

        }

        private bool GetRoute(Vector2 start, Vector2 goal, bool cheat, CrateRoute intoRoute)
        {
            // Finds a route between two board positions and copies it, in grid coordinates, into
            // intoRoute, which is always emptied first. The cheat flag and m_ActionsRemaining go
            // straight to PathFinder.FindPath; a null result leaves intoRoute empty and returns
            // false.
            intoRoute.Clear();

            // Identical points give false with an empty route, so callers that only test Count
            // treat this as no route.
            if (start == goal)
            {
                return false;
            }

            bPoint startPoint = bPoint.Zero;
            bPoint goalPoint = bPoint.Zero;

            startPoint.X = (sbyte)(start.X + 1);
            startPoint.Y = (sbyte)(start.Y + 1);
            goalPoint.X = (sbyte)(goal.X + 1);
            goalPoint.Y = (sbyte)(goal.Y + 1);

            PathFinderRoute route = routeFinder.FindPath(startPoint, goalPoint, cheat, m_ActionsRemaining);

            if (route != null)
            {
                // Copies at most MaxRouteElements points, since CrateRoute.Add writes into a fixed
                // buffer without checking its size.
                int count = Math.Min(route.Count, CrateRoute.MaxRouteElements);
                for (int i = 0; i < count; i++)
                {
                    intoRoute.Add(route[i].X, route[i].Y);
                }

                // Returns true for any non-null route.
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Action budget handed to every FindPath call. AsynchStart sets it from the caller,
        /// AsynchEvaluateRoute sets it to 0 around one route, and the nasty-move stages set it to
        /// 5.
        /// </summary>
        int m_ActionsRemaining = 5;

        /// <summary>
        /// Per-player score summed in AsynchConsiderNastyMoveCalculateScore; a higher score means
        /// that player's crates are nearer home.
        /// </summary>
        float[] playerScore = new float[4];

        /// <summary>
        /// Index of the crate a neutral block was placed for this turn, or -1. While it names a
        /// valid crate, AsynchNextCrate searches only that crate; it is cleared when AsynchStart
        /// sees 5 actions remaining, when that crate reaches home, or when the chosen action is not
        /// PlaceNeutralBlock.
        /// </summary>
        int placedNeutralBlockForCrate = -1;

        /// <summary>
        /// Last recorded position of each crate per player; AsynchEvaluateRoute rejects a MoveCrate
        /// whose target equals it.
        /// </summary>
        Vector2[,] previousCratePositions = new Vector2[4, 7];

        /// <summary>
        /// Rows are (dx, dy) steps in grid coordinates, indexed by directionIndex 0 to 3 in the
        /// nearby-neutral search.
        /// </summary>
        sbyte[,] directions = new sbyte[,]
        {
            {0, -1}, //up top
            {1, 0}, //right
            {0, 1}, //down
            {-1, 0}, //left
        };

        //class for storing routes
        private class CrateRoute
        {
            /// <summary>
            /// Points are allocated once and overwritten in place; count alone marks how many are
            /// valid, so Clear and CopyFrom never allocate.
            /// </summary>
            private bPoint[] innerList;
            private int count;
            public int Count { get { return count; } }

            /// <summary>
            /// Add does not check this limit; GetRoute truncates routes to it before adding.
            /// </summary>
            static int maxRouteElements = 100; //perhaps it is safer to dynamically create innerList and grow as necessary?
            public static int MaxRouteElements { get { return maxRouteElements; } }

            public CrateRoute()
            {
                innerList = new bPoint[maxRouteElements];
                for (int i = 0; i < maxRouteElements; i++)
                {
                    innerList[i] = new bPoint();
                }
                count = 0;
            }

            public void Clear()
            {
                count = 0;
            }

            public void Add(sbyte x, sbyte y)
            {
                innerList[count].X = x;
                innerList[count].Y = y;
                count++;
            }

            public void CopyFrom(CrateRoute copy)
            {
                // Copies only the first copy.Count points; entries past that keep stale data
                // hidden by count.
                this.count = copy.Count;
                for (int i = 0; i < count; i++)
                {
                    innerList[i].X = copy[i].X;
                    innerList[i].Y = copy[i].Y;
                }
            }

            /// <summary>
            /// No check against Count, so reading past it returns stale points from an earlier
            /// route.
            /// </summary>
            public bPoint this[int index]
            {
                get { return innerList[index]; }
            }
        };

        /// <summary>
        /// Each player's cheating route length from start to home, measured in the constructor; it
        /// is the default distance for crates not yet measured or unreachable, and the maximum in
        /// the score formula.
        /// </summary>
        int[] costsToGetHomeFromStart = new int[4];
        /// <summary>
        /// Per player and crate, the current cheating route length to home, or 0 for crates already
        /// home; refilled during nasty-move scoring.
        /// </summary>
        int[][] cratesDistanceToHome = new int[4][];
        /// <summary>
        /// Scratch copy of one player's seven distances, sorted to find the nearest crates.
        /// </summary>
        int[] sortedDistancesToHome = new int[7];

        //stage by score cannot be zero because then aggression would be meaningess, the selection scheme ranges from one upwards
        private int[] maxNastyActions = new int[iGAME_STAGES]; 
        /// <summary>
        /// Per stage, how many cells longer an opponent's route must become before a blocking
        /// placement is accepted.
        /// </summary>
        private int[] minimumWorseBy = new int[iGAME_STAGES];
        /// <summary>
        /// Per stage, the score a player must exceed to reach that stage.
        /// </summary>
        private int[] stageByScore = new int[iGAME_STAGES];

        /// <summary>
        /// Route under consideration for the current crate, in grid coordinates; its Count plus
        /// costAdd becomes the crate's cost.
        /// </summary>
        private CrateRoute currentRoute = new CrateRoute();
        /// <summary>
        /// cheatRouteA holds the current crate's cheating route home from AsynchStartCrate onward
        /// and is also reused by the constructor and nasty scoring; cheatRouteB is scratch for
        /// secondary routes.
        /// </summary>
        private CrateRoute cheatRouteA = new CrateRoute(), cheatRouteB = new CrateRoute();

        /// <summary>
        /// routeCopy keeps a baseline while a search overwrites currentRoute with trial routes;
        /// searchCrateRoute keeps the best route found by that search so far.
        /// </summary>
        private CrateRoute routeCopy = new CrateRoute(), searchCrateRoute = new CrateRoute();

        //ASYNC
        AIAction bestAction = AIBoard.AIAction.SkipTurn;
        /// <summary>
        /// bestAction, bestActionPosition and bestRouteCost hold the cheapest plan across all
        /// crates this turn; AsynchEvaluateRoute replaces them whenever a crate's cost is lower,
        /// and AsynchFinish returns them.
        /// </summary>
        Vector2 bestActionPosition = Vector2.Zero;
        int bestRouteCost = int.MaxValue;

        /// <summary>
        /// Crate the best plan places a neutral block for; copied into placedNeutralBlockForCrate
        /// only if AsynchFinish settles on PlaceNeutralBlock.
        /// </summary>
        int newPlaceNeutralBlockForCrate = -1;

        /// <summary>
        /// Cost of the current crate's plan: route length plus costAdd, plus 2 when the first step
        /// lands on a PlayerBlocked cell; int.MaxValue means no usable plan.
        /// </summary>
        int currentCrateRouteCost = int.MaxValue;
        Vector2 currentCrateActionPosition = Vector2.Zero;

        /// <summary>
        /// Shortest positive distance among the target opponent's crates, starting from that
        /// player's start-to-home cost.
        /// </summary>
        int routeLengthForNastyCrate = int.MaxValue;

        /// <summary>
        /// goal starts as home for each crate but may be replaced by a cell near home or a point
        /// part way along cheatRouteA.
        /// </summary>
        Vector2 goal = Vector2.Zero;
        Vector2 cratePos = Vector2.Zero;
        /// <summary>
        /// cratePt and the other bPoint cursors are grid coordinates, i.e. board position plus 1.
        /// </summary>
        bPoint cratePt = bPoint.Zero;
        bPoint checkPt = bPoint.Zero;
        bPoint placeNeutralPt = bPoint.Zero;
        Vector2 possibleGoal = Vector2.Zero;
        bPoint improveDirection = bPoint.Zero;
        bPoint fromPt = bPoint.Zero;

        bPoint toPt = bPoint.Zero;
        bPoint moveDirection = bPoint.Zero;
        bPoint testPt = bPoint.Zero;

        enum AIAsynchStage
        {
            Start,
            NextCrate,
            /// <summary>
            /// StartCrate through EndCrate form the per-crate search dispatched by
            /// DetermineActionForCrate_Async; each Outer and Inner pair is a nested loop spread
            /// over successive calls.
            /// </summary>
            StartCrate,
            RouteHome,
            RouteNearHome,
            RouteNearHomeLoop,
            RouteFindCloseToHome,
            RouteFindCloseToHomeLoop,
            RoutePartwayHome,
            RoutePartwayHomeOuter,
            RoutePartwayHomeInner,
            RouteNearbyNeutrals,
            RouteNearbyNeutralsOuter,
            RouteNearbyNeutralsInner,
            ImproveRoute,
            ImproveRouteOuter,
            ImproveRouteInner,
            CheatRoute,
            EndCrate,
            EvaluateRoute,
            ConsiderNastyMove,
            ConsiderNastyMoveDetermineLeader,
            ConsiderNastyMoveCalculateScore,
            ConsiderNastyMoveBestBlock,
            ConsiderNastyMoveBestBlockLoop,
            ConsiderNastyMoveBestBlockPosition,
            Finish
        }

        /// <summary>
        /// Current stage; DetermineAction_Async runs exactly one stage per call.
        /// </summary>
        AIAsynchStage asynchStage = AIAsynchStage.Start;
        AIAction currentCrateAction = AIAction.SkipTurn;
        AIAction currentCrateResult = AIAction.Thinking;
        /// <summary>
        /// Index of the crate being searched; AsynchNextCrate resumes its scan from here.
        /// </summary>
        int currentCrate = 0;
        /// <summary>
        /// For crate-search plans this is crate index + 1 so that 0 can mean no crate;
        /// PlaceNewCrate sets it to 0 and a nasty placement sets it to the player's SelectedBlock.
        /// </summary>
        int bestCrateIndex = 0;
        /// <summary>
        /// Crates not yet home, counted during the scan; 0 forces a new crate placement in
        /// AsynchFinish.
        /// </summary>
        int blocksOnBoard = 0;
        PlayerBlock playerCrate = null;
        /// <summary>
        /// Extra cost added to the route length: 1 or 2 for the near-home and close-to-home
        /// strategies, the points walked back in the part-way strategy, and 1 more when a neutral
        /// block must be placed.
        /// </summary>
        int costAdd = 0;
        int findNearSearchIndex = 0;
        int directionIndex = 0;
        /// <summary>
        /// Position along routeCopy or cheatRouteA in the loop stages; -1 when no loop is running.
        /// </summary>
        int routeIndex = -1;
        /// <summary>
        /// Player being scored or targeted in the nasty-move stages; -1 before the first one.
        /// </summary>
        int playerToConsiderNasty = -1;
        int crateToConsiderForNasty = -1;
        bool doingNastyMove = false;
        /// <summary>
        /// Nasty placements made so far; compared with maxNastyActions[gameStage] and reset when
        /// AsynchFinish runs with one action remaining.
        /// </summary>
        int doneNastyActionCount = 0;

        public void ResetAsync_Action(int turnNumber)
        {
            GameLogic.Print("ResetAsync_Action turn {0}", turnNumber);
            // Returns the machine to Start and re-blocks all on-board neutral blocks, undoing any
            // clearing left by the nasty-move stages.
            asynchStage = AIAsynchStage.Start;
            RestoreNeutrals();
        }

        private void ClearAsynchMembers()
        {
            // Resets the per-turn best plan and counters along with every per-crate field.
            ClearCurrentCrateMembers();

            bestCrateIndex = 0;
            bestAction = AIBoard.AIAction.SkipTurn;
            bestActionPosition = Vector2.Zero;
            bestRouteCost = int.MaxValue;
            blocksOnBoard = 0;
            playerCrate = null;

            newPlaceNeutralBlockForCrate = -1;
        }

        private void ClearCurrentCrateMembers()
        {
            // Resets everything tied to one crate's search, including the reused route buffers;
            // currentCrate goes to 0, which AsynchStart relies on to begin the crate scan at the
            // first crate.
            currentRoute.Clear();
            currentCrate = 0;
            currentCrateAction = AIBoard.AIAction.SkipTurn;
            currentCrateResult = AIBoard.AIAction.Thinking;
            currentCrateRouteCost = int.MaxValue;
            currentCrateActionPosition = Vector2.Zero;
            goal = Vector2.Zero;
            cratePos = Vector2.Zero;
            cratePt = bPoint.Zero;
            checkPt = bPoint.Zero;
            placeNeutralPt = bPoint.Zero;
            costAdd = 0;
            findNearSearchIndex = 0;
            searchCrateRoute.Clear();
            possibleGoal = Vector2.Zero;
            directionIndex = 0;
            improveDirection = bPoint.Zero;
            routeCopy.Clear();
            fromPt = bPoint.Zero;
            routeIndex = -1;

            toPt = bPoint.Zero;
            moveDirection = bPoint.Zero;
            testPt = bPoint.Zero;
        }

        static public void Print(string s)
        {
            Debug.WriteLine(s);
        }

        static public void Print(string s, params object[] args)
        {
            // Same as Debug.WriteLine(format, args); both overloads only produce output in builds
            // where DEBUG is defined.
            Debug.WriteLine(s, args);
        }

       

        /// <summary>
        /// DetermineAction_Async()
        /// actionPosition is the position to use with a CratePosition if AIAction is MoveCrate or PlaceNewCrate to refer to SelectedBlock
        /// if AIAction is PlaceNeutralBlock it'll be set to block to move to that place
        /// it is also guaranteed to be set to a valid position value if the action is SkipTurn
        /// </summary>
        /// <param name="player"></param>
        /// <param name="start"></param>
        /// <param name="home"></param>
        /// <param name="actionPosition">a CratePosition or a MovePosition</param>
        public AIAction DetermineAction_Async(Player player, Vector2 start, Vector2 home, int actionsRemaining, int neutralBlockCount, float timeRemaining, out Vector2 actionPosition, out int crateIndex)
        {
            // Defaults returned by every Thinking step: the selected block's position and index.
            actionPosition = player.UserBlocks[player.SelectedBlock].Position;
            crateIndex = player.SelectedBlock;

            switch (asynchStage)
            {
                case AIAsynchStage.Start:
                    return AsynchStart(player, start, home, actionsRemaining);
                case AIAsynchStage.NextCrate:
                    return AsynchNextCrate(player, home);
                case AIAsynchStage.StartCrate:
                case AIAsynchStage.RouteHome:
                case AIAsynchStage.RouteNearHome:
                case AIAsynchStage.RouteNearHomeLoop:
                case AIAsynchStage.RouteFindCloseToHome:
                case AIAsynchStage.RouteFindCloseToHomeLoop:
                case AIAsynchStage.RoutePartwayHome:
                case AIAsynchStage.RoutePartwayHomeOuter:
                case AIAsynchStage.RoutePartwayHomeInner:
                case AIAsynchStage.RouteNearbyNeutrals:
                case AIAsynchStage.RouteNearbyNeutralsOuter:
                case AIAsynchStage.RouteNearbyNeutralsInner:
                case AIAsynchStage.ImproveRoute:
                case AIAsynchStage.ImproveRouteOuter:
                case AIAsynchStage.ImproveRouteInner:
                case AIAsynchStage.CheatRoute:
                case AIAsynchStage.EndCrate:
                    // Per-crate stages are forwarded until one returns something other than
                    // Thinking, which only the EndCrate stage does; the next call then scores that
                    // crate.
                    currentCrateResult = DetermineActionForCrate_Async(start, home, actionsRemaining, neutralBlockCount, timeRemaining);
                    if (currentCrateResult != AIAction.Thinking)
                    {
                        asynchStage = AIAsynchStage.EvaluateRoute;
                    }

                    return AIAction.Thinking;
                case AIAsynchStage.EvaluateRoute:
                    return AsynchEvaluateRoute(player, start, home);
                case AIAsynchStage.ConsiderNastyMove:
                    return AsynchConsiderNastyMove(player, actionsRemaining, neutralBlockCount, timeRemaining);
                case AIAsynchStage.ConsiderNastyMoveDetermineLeader:
                    return AsynchConsiderNastyMoveDetermineLeader(player);
                case AIAsynchStage.ConsiderNastyMoveCalculateScore:
                    return AsynchConsiderNastyMoveCalculateScore(player);
                case AIAsynchStage.ConsiderNastyMoveBestBlock:
                    return AsynchConsiderNastyMoveBestBlock(player);
                case AIAsynchStage.ConsiderNastyMoveBestBlockLoop:
                    return AsynchConsiderNastyMoveBestBlockLoop(player);
                case AIAsynchStage.ConsiderNastyMoveBestBlockPosition:
                    return AsynchConsiderNastyMoveBestBlockPosition(player);
                case AIAsynchStage.Finish:
                    return AsynchFinish(player, start, home, actionsRemaining, out actionPosition, out crateIndex);
            }

            // Reached only if asynchStage holds a value outside the listed stages.
            return AIAction.SkipTurn;
        }



        private AIBoard.AIAction AsynchStart(Player player, Vector2 start, Vector2 home, int actionsRemaining)
        {
            AIBoard.Print("**********************************");
            AIBoard.Print("DetermineAction_Async: Start");

            // Begins a turn search by clearing per-turn state; the action budget stored next is
            // what every FindPath call in this turn receives.
            ClearAsynchMembers();

            m_ActionsRemaining = actionsRemaining;

            // With a full budget of 5 actions, each crate not yet home has its current position
            // remembered and the previous neutral-block pin is dropped.
            if (actionsRemaining == 5)
            {
                //update our list of previous positions
                for (int i = 0; i < player.PlayerBlocks.Count; i++)
                {
                    if (player.PlayerBlocks[i].AtHome == false && player.PlayerBlocks[i].AiPosition!= home )
                    {
                        previousCratePositions[(int)player.PlayerColour, i] = player.PlayerBlocks[i].AiPosition;
                    }
                }

                //clear the last move's actions
                placedNeutralBlockForCrate = -1;
            }

            // A pin for a crate that has since reached home is dropped so all crates are searched
            // again.
            if (placedNeutralBlockForCrate >= 0 && placedNeutralBlockForCrate < player.PlayerBlocks.Count)
            {
                if (player.PlayerBlocks[placedNeutralBlockForCrate].AtHome || player.PlayerBlocks[placedNeutralBlockForCrate].AiPosition == home)
                {
                    placedNeutralBlockForCrate = -1;
                }
            }

            asynchStage = AIAsynchStage.NextCrate;
            return AIAction.Thinking;
        }

        private AIAction AsynchNextCrate(Player player, Vector2 home)
        {
            // If no crate is left to search the stage stays at ConsiderNastyMove; otherwise the
            // loop below switches it to StartCrate.
            asynchStage = AIAsynchStage.ConsiderNastyMove;

            for (int i = currentCrate; i < player.PlayerBlocks.Count; i++)
            {
                playerCrate = player.PlayerBlocks[i];

                if (playerCrate.AtHome)
                {
                    continue;
                }

                if (playerCrate.AiPosition == home)
                {
                    continue;
                }

                // Counted once per crate per turn, because the scan resumes after the last crate
                // searched.
                blocksOnBoard++;

                // With a valid pin only the pinned crate is searched; the others are counted but
                // skipped.
                if (placedNeutralBlockForCrate < 0 ||
                    placedNeutralBlockForCrate >= player.PlayerBlocks.Count ||
                    placedNeutralBlockForCrate == i)
                {
                    ClearCurrentCrateMembers();

                    currentCrateActionPosition = playerCrate.AiPosition;
                    cratePos = playerCrate.AiPosition;

                    currentCrate = i;
                    asynchStage = AIAsynchStage.StartCrate;
                    AIBoard.Print("DetermineActionForCrate {0}", currentCrate);
                    break;
                }
            }

            return AIAction.Thinking;
        }

        private AIAction AsynchEvaluateRoute(Player player, Vector2 start, Vector2 home)
        {
            //if this crate is my final route, don't count the cost, we're done and victorious :-)
            int currentCrateCheat = int.MaxValue;

            if (currentCrateAction == AIAction.SkipTurn)
            {
                AIBoard.Print("No action for crate {0}", currentCrate);
            }
            else
            {
                AIBoard.Print("Action for crate {0} is {1}", currentCrate, currentCrateAction.ToString());

                // A direct move toward home keeps its route cost here so that a cost of exactly 2
                // can end the crate scan below.
                if (goal == home && currentCrateAction == AIAction.MoveCrate)
                {
                    currentCrateCheat = currentCrateRouteCost;
                }


                //if the route is less than three, then don't consider the cost of getting a crate out
                //to ome to give us some chance to succeed an extra crate, otherwise, the AI is too
                //quick on the uptake and thinks its too far to get a crate out, so doesn't try! :-)
                if (currentCrateRouteCost > 2 || goal != home)
                {
                    // Adds the cost of reaching this crate from the start cell, measured with the
                    // action budget set to 0 and restored afterwards.
                    int savedActionsRemaining = m_ActionsRemaining;
                    m_ActionsRemaining = 0;
                    GetRoute(start, cratePos, true, cheatRouteB);
                    m_ActionsRemaining = savedActionsRemaining;

                    int partAClearCost = Math.Max(cheatRouteB.Count, 1);
                    int cost = currentCrateRouteCost + partAClearCost;

                    // (int)(share * 2) is taken off: 0 while the start-side share is under half, 1
                    // from half up to just below all. Example: route 6 and start-to-crate route 4
                    // give 4 / 10 = 0.4, adjust 0, total 10; a start-to-crate route of 8 gives 8 /
                    // 14 = 0.57, adjust 1, total 6 + 8 - 1 = 13.
                    float percent = ((float)partAClearCost / (float)cost);

                    int adjust = (int)(percent * 2f);


                    currentCrateRouteCost += Math.Max(cheatRouteB.Count, 1) - adjust;
                }


                AIBoard.Print("Total route cost: {0}", currentCrateRouteCost);

                //if we're placing again, and the block doesn't appear to have moved from its previous position, ignore this as an option
                if (currentCrateAction == AIAction.MoveCrate &&
                    currentCrateActionPosition == previousCratePositions[(int)player.PlayerColour, currentCrate])
                {
                    currentCrateRouteCost = int.MaxValue;
                    AIBoard.Print("Attempted move to previous position, ignoring");
                }
            }

            //now see if this is the best route we've got so far
            if (currentCrateRouteCost == bestRouteCost &&
                currentCrateRouteCost != int.MaxValue)
            {
                // Equal finite costs are broken at random by subtracting Rand.Next(0, 2) from the
                // newer crate's cost before the comparison below.
                int adjust = BlockSlider.Rand.Next(0, 2);
                currentCrateRouteCost -= adjust;
            }

            if (currentCrateRouteCost < bestRouteCost)
            {
                bestRouteCost = currentCrateRouteCost;
                bestActionPosition = currentCrateActionPosition;
                bestAction = currentCrateAction;
                bestCrateIndex = currentCrate + 1; //+ 1 tells the evaluation that there is a crate to pick, and currentCrate is the index of that crate

                if (bestAction == AIAction.PlaceNeutralBlock)
                {
                    newPlaceNeutralBlockForCrate = currentCrate;
                }
            }

            // A direct move home costing exactly 2 ends the scan by jumping past the last crate,
            // so the remaining crates are not searched.
            if (currentCrateCheat == 2)
            {
                currentCrate = player.PlayerBlocks.Count;
            }
            else
            {
                currentCrate++;
            }

            asynchStage = AIAsynchStage.NextCrate;
            return AIAction.Thinking;
        }

        private AIAction AsynchConsiderNastyMove(Player player, int actionsRemaining, int neutralBlockCount, float timeRemaining)
        {
            // Goes straight to Finish when timeRemaining is below 10, the best plan costs at most
            // actionsRemaining + 1, no neutral blocks are left, or the final stage allows no nasty
            // actions; otherwise every crate distance is reset to its player's start cost.
            doingNastyMove = false;

            if (timeRemaining < fGAME_STAGES)
            {
                asynchStage = AIAsynchStage.Finish;
                return AIAction.Thinking;
            }

            if (bestRouteCost <= actionsRemaining + 1)
            {
                asynchStage = AIAsynchStage.Finish;
                return AIAction.Thinking;
            }

            if (neutralBlockCount <= 0)
            {
                asynchStage = AIAsynchStage.Finish;
                return AIAction.Thinking;
            }

            if (maxNastyActions[iGAME_STAGES-1] == 0) //maximum is reached on last stage
            {
                asynchStage = AIAsynchStage.Finish;
                return AIAction.Thinking;
            }

            AIBoard.Print("    Considering nasty action");

            for (int i = 0; i < logic.NumberOfPlayers; i++)
            {
                playerScore[i] = 0.0f;
                for (int j = 0; j < 7; j++)
                {
                    cratesDistanceToHome[i][j] = costsToGetHomeFromStart[i];
                }
            }

            playerToConsiderNasty = -1;
            asynchStage = AIAsynchStage.ConsiderNastyMoveDetermineLeader;

            return AIAction.Thinking;
        }

        private AIAction AsynchConsiderNastyMoveDetermineLeader(Player player)
        {
            // Each call scores the next player through the CalculateScore stage; once every player
            // has been scored, the leader is chosen here.
            playerToConsiderNasty++;

            if (playerToConsiderNasty >= logic.NumberOfPlayers)
            {
                float bestScore = 0.0f;
                playerToConsiderNasty = -1;
                // The highest positive score wins and ties keep the lower index; if no score is
                // positive the index stays -1 and the search finishes.
                for (int i = 0; i < logic.NumberOfPlayers; i++)
                {
                    AIBoard.Print("    P{0} Score = {1}", i, playerScore[i]);

                    if (playerScore[i] > bestScore)
                    {
                        playerToConsiderNasty = i;
                        bestScore = playerScore[i];
                    }
                }

                Player player2 = null;
                crateToConsiderForNasty = -1;
                // No target is chosen when the leader is this player.
                if (playerToConsiderNasty >= 0 && playerToConsiderNasty != (int)player.PlayerColour)
                {
                    Vector2 goal = logic.Board.GetPlayerHomePosition((PlayerColour)playerToConsiderNasty);
                    player2 = logic.Players[playerToConsiderNasty];
                    routeLengthForNastyCrate = costsToGetHomeFromStart[playerToConsiderNasty];

                    for (int j = 0; j < player2.PlayerBlocks.Count; j++)
                    {
                        PlayerBlock crate = player2.PlayerBlocks[j];

                        //don't consider the blocks that are one away from home, giving the other player a free home
                        if (cratesDistanceToHome[playerToConsiderNasty][j] == 2 &&
                            ((crate.AiPosition.X == goal.X && Math.Abs(crate.AiPosition.Y - goal.Y) == 1) ||
                             (crate.AiPosition.Y == goal.Y && Math.Abs(crate.AiPosition.X - goal.X) == 1)))
                        {
                            continue;
                        }

                        // Picks the crate with the smallest positive distance below the start
                        // cost; crates at home (0) and crates still at the start cost are passed
                        // over.
                        if (cratesDistanceToHome[playerToConsiderNasty][j] > 0 &&
                            cratesDistanceToHome[playerToConsiderNasty][j] < routeLengthForNastyCrate)
                        {
                            routeLengthForNastyCrate = cratesDistanceToHome[playerToConsiderNasty][j];
                            crateToConsiderForNasty = j;
                        }
                    }
                }

                if (crateToConsiderForNasty != -1)
                {
                    AIBoard.Print("P{0} considers nasty against P{1}, crate {2}", (int)player.PlayerColour, (int)player2.PlayerColour, crateToConsiderForNasty);
                    asynchStage = AIAsynchStage.ConsiderNastyMoveBestBlock;
                }
                else
                {
                    asynchStage = AIAsynchStage.Finish;
                }

                return AIAction.Thinking;
            }

            // Clears some neutral blocks from the grid before this player's crates are measured;
            // CalculateScore restores them once the player is done.
            RemoveNeutralsForNastyMove(player);

            crateToConsiderForNasty = -1;
            asynchStage = AIAsynchStage.ConsiderNastyMoveCalculateScore;

            return AIAction.Thinking;
        }

        private void RemoveNeutralsForNastyMove(Player player)
        {
            //now remove some neutral blocks
            int age = 0;
            // Marks Clear every on-board neutral block whose Age is at most the number of turn
            // positions from this player forward to playerToConsiderNasty. With 4 players, player
            // 2 targeting player 0 gives 0 + (4 - 2) = 2, player 1 targeting 3 gives 2, and a
            // player targeting itself gives 0, which clears nothing.
            int playerValue = (int)player.PlayerColour;

            if (playerValue > playerToConsiderNasty)
            {
                age = playerToConsiderNasty + (logic.NumberOfPlayers - playerValue);
            }
            else if (playerValue < playerToConsiderNasty)
            {
                age = playerToConsiderNasty - playerValue;
            }

            if (age > 0)
            {
                for (int i = 0; i < logic.NeutralBlocks.Length; i++)
                {
                    NeutralBlock nb = logic.NeutralBlocks[i];

                    if (nb.OnBoard && nb.Age <= age)
                    {
                        routeFinder[(int)nb.Position.X + 1, (int)nb.Position.Y + 1] = PathFinder.Clear;
                    }
                }
            }
        }

        private void RestoreNeutrals()
        {
            // Marks every on-board neutral block TempBlocked again, undoing
            // RemoveNeutralsForNastyMove and any other edit left at those cells.
            for (int i = 0; i < logic.NeutralBlocks.Length; i++)
            {
                NeutralBlock nb = logic.NeutralBlocks[i];

                if (nb.OnBoard)
                {
                    routeFinder[(int)nb.Position.X + 1, (int)nb.Position.Y + 1] = PathFinder.TempBlocked;
                }
            }
        }

        private AIAction AsynchConsiderNastyMoveCalculateScore(Player player)
        {
            // Measures one crate of playerToConsiderNasty per call; after the last crate it totals
            // that player's score, sets gameStage and checks whether more nasty actions are
            // allowed.
            Player player2 = logic.Players[playerToConsiderNasty];
            crateToConsiderForNasty++;

            if (crateToConsiderForNasty >= player2.PlayerBlocks.Count)
            {
                for (int i = 0; i < 7; i++)
                {
                    sortedDistancesToHome[i] = cratesDistanceToHome[playerToConsiderNasty][i];
                }

                // Ascending order puts home crates (0) and the nearest crates first. Example:
                // start cost 20, sorted distances 0, 5, 12 and so on, and 3 crates to get home
                // give (20 - 0) + (20 - 5) + (20 - 12) = 43.
                Array.Sort(sortedDistancesToHome);

                for (int i = 0; i < gameSetup.cratesToGetHome; i++)
                {
                    playerScore[playerToConsiderNasty] += (costsToGetHomeFromStart[playerToConsiderNasty] - sortedDistancesToHome[i]);
                }

                float score = playerScore[playerToConsiderNasty];
                gameStage = 0;
                // gameStage becomes the last stage in the leading run of thresholds the score
                // exceeds; a score not above stageByScore[0] stays at stage 0. With thresholds 1,
                // 3, 6, a score of 5 gives stage 1.
                for (int i = 0; i < iGAME_STAGES; i++)
                {
                    if (score > stageByScore[i])
                    {
                        gameStage = i;
                    }
                    else
                    {
                        break;
                    }
                }

                RestoreNeutrals();

                // This check runs after each player is scored, so gameStage keeps the value of the
                // most recently scored player.
                if (doneNastyActionCount >= maxNastyActions[gameStage])
                {
                    asynchStage = AIAsynchStage.Finish;
                    return AIAction.Thinking;
                }

                asynchStage = AIAsynchStage.ConsiderNastyMoveDetermineLeader;
                return AIAction.Thinking;
            }

            Vector2 start2 = logic.Board.GetPlayerStartPosition((PlayerColour)playerToConsiderNasty);
            Vector2 goal2 = logic.Board.GetPlayerHomePosition((PlayerColour)playerToConsiderNasty);
            // Measures one crate per call and stops there; crates already home are set to 0
            // without ending the call.
            for (int j = crateToConsiderForNasty; j < player2.PlayerBlocks.Count; j++)
            {
                PlayerBlock crate = player2.PlayerBlocks[j];

                //don't consider the blocks that are at home
                if (crate.AtHome == true || crate.AiPosition == goal2)
                {
                    cratesDistanceToHome[playerToConsiderNasty][j] = 0;
                    continue;
                }

                // Opponent routes are always measured with a budget of 5 actions.
                m_ActionsRemaining = 5;

                GetRoute(crate.AiPosition, goal2, true, cheatRouteA);

                if (cheatRouteA.Count > 0)
                {
                    cratesDistanceToHome[playerToConsiderNasty][j] = cheatRouteA.Count;
                }
                else
                {
                    // An unreachable crate keeps the start cost as its distance.
                    cratesDistanceToHome[playerToConsiderNasty][j] = costsToGetHomeFromStart[playerToConsiderNasty];
                }

                crateToConsiderForNasty = j;
                break;
            }

            return AIAction.Thinking;
        }

        private AIAction AsynchConsiderNastyMoveBestBlock(Player player)
        {
            // Takes the target crate's cheating route home as both the baseline (routeCopy) and
            // the best-so-far (searchCrateRoute), then starts walking that route from the crate's
            // cell.
            Player player2 = logic.Players[playerToConsiderNasty];
            PlayerBlock crate = player2.PlayerBlocks[crateToConsiderForNasty];

            Vector2 goal2 = logic.Board.GetPlayerHomePosition((PlayerColour)playerToConsiderNasty);

            RemoveNeutralsForNastyMove(player);

            m_ActionsRemaining = 5;
            GetRoute(crate.AiPosition, goal2, true, routeCopy);

            // With no route there is nothing to lengthen; Finish's reset restores the neutral
            // blocks cleared above.
            if (routeCopy.Count == 0)
            {
                asynchStage = AIAsynchStage.Finish;
                return AIAction.Thinking;
            }

            searchCrateRoute.CopyFrom(routeCopy);

            fromPt.X = (sbyte)(crate.AiPosition.X + 1);
            fromPt.Y = (sbyte)(crate.AiPosition.Y + 1);

            routeIndex = 0;
            asynchStage = AIAsynchStage.ConsiderNastyMoveBestBlockLoop;

            return AIAction.Thinking;
        }

        private AIAction AsynchConsiderNastyMoveBestBlockLoop(Player player)
        {
            routeIndex++;

            // Only route points 1 to aiAggressionLevel are walked, so a more aggressive player
            // looks further along the opponent's route.
            if (routeIndex < routeCopy.Count && routeIndex <= aiAggressionLevel)
            {
                Vector2 goal2 = logic.Board.GetPlayerHomePosition((PlayerColour)playerToConsiderNasty);

                toPt.X = routeCopy[routeIndex].X;
                toPt.Y = routeCopy[routeIndex].Y;

                moveDirection = bPoint.Zero;
                // One unit step toward toPt is chosen, checking X before Y.
                if (toPt.X < fromPt.X)
                {
                    moveDirection.X = -1;
                }
                else if (toPt.X > fromPt.X)
                {
                    moveDirection.X = 1;
                }
                else if (toPt.Y < fromPt.Y)
                {
                    moveDirection.Y = -1;
                }
                else if (toPt.Y > fromPt.Y)
                {
                    moveDirection.Y = (sbyte)1;
                }

                testPt = fromPt;
                asynchStage = AIAsynchStage.ConsiderNastyMoveBestBlockPosition;
            }
            else
            {
                RestoreNeutrals();

                // A placement is accepted when it leaves the crate no route or lengthens it by
                // more than minimumWorseBy[gameStage]. It is returned with the crate index set to
                // SelectedBlock and the existing neutral-block pin carried over unchanged.
                if (searchCrateRoute.Count == 0 || (searchCrateRoute.Count > routeCopy.Count + minimumWorseBy[gameStage]))
                {
                    AIBoard.Print("    P{0} Found blocking move against P{1}", (int)player.PlayerColour, playerToConsiderNasty);
                    bestAction = AIAction.PlaceNeutralBlock;
                    bestActionPosition.X = placeNeutralPt.X - 1;
                    bestActionPosition.Y = placeNeutralPt.Y - 1;
                    bestCrateIndex = player.SelectedBlock;
                    newPlaceNeutralBlockForCrate = placedNeutralBlockForCrate;
                    doingNastyMove = true;
                    AIBoard.Print("    Old route cost: {0}", routeLengthForNastyCrate);
                    AIBoard.Print("    Worse route cost: {0}", searchCrateRoute.Count);
                }
                else
                {
                    AIBoard.Print("    P{0} No good blocking move against P{1}", (int)player.PlayerColour, playerToConsiderNasty);
                }
                asynchStage = AIAsynchStage.Finish;
            }

            return AIAction.Thinking;
        }

        private AIAction AsynchConsiderNastyMoveBestBlockPosition(Player player)
        {
            //check the next toPt
            if (testPt != toPt) //advance by direction until reach toPt
            {
                Player player2 = logic.Players[playerToConsiderNasty];
                PlayerBlock crate = player2.PlayerBlocks[crateToConsiderForNasty];

                Vector2 goal2 = logic.Board.GetPlayerHomePosition((PlayerColour)playerToConsiderNasty);

                testPt.X += moveDirection.X;
                testPt.Y += moveDirection.Y;

                Vector2 testCell = Vector2.Zero;
                testCell.X = testPt.X - 1;
                testCell.Y = testPt.Y - 1;

                // Only cells that are Clear in the grid and hold an EmptyBlock on the board are
                // tried; any other cell is passed over and the next call steps on.
                if (routeFinder[testPt.X, testPt.Y] != PathFinder.Clear ||
                    !(logic.Board.GetBlock(testCell) is EmptyBlock))
                {
                    return AIAction.Thinking;
                }

                routeFinder[testPt.X, testPt.Y] = PathFinder.TempBlocked;
                GetRoute(crate.AiPosition, goal2, true, cheatRouteB);
                routeFinder[testPt.X, testPt.Y] = PathFinder.Clear;

                // A cell that cuts the crate off completely wins outright: searchCrateRoute
                // becomes empty and routeIndex jumps to the end so the loop stage accepts it.
                if (cheatRouteB.Count == 0)
                {
                    searchCrateRoute.CopyFrom(cheatRouteB);

                    asynchStage = AIAsynchStage.ConsiderNastyMoveBestBlockLoop;
                    placeNeutralPt = testPt;
                    routeIndex = routeCopy.Count;
                }
                else if (cheatRouteB.Count > routeCopy.Count + minimumWorseBy[gameStage] && cheatRouteB.Count > searchCrateRoute.Count)
                {
                    searchCrateRoute.CopyFrom(cheatRouteB);
                    placeNeutralPt = testPt;
                }
            }
            else
            {
                //we've now reached toPt, so test past toPt, now make our current pos the new fromPt
                fromPt = toPt;

                //next stage of the routeCopy processing loop
                asynchStage = AIAsynchStage.ConsiderNastyMoveBestBlockLoop;
            }

            return AIAction.Thinking;
        }


        private AIAction AsynchFinish(Player player, Vector2 start, Vector2 home, int actionsRemaining, out Vector2 actionPosition, out int crateIndex)
        {
            // A new crate is forced when no crate is on the board, or when nothing was found and
            // more crates may still be placed.
            bool forcePlaceCrate = (blocksOnBoard == 0);
            forcePlaceCrate = forcePlaceCrate || (bestAction == AIAction.SkipTurn && player.PlayerBlocks.Count < gameSetup.totalNumberOfCrates);
            // Placing is possible only when the start cell does not hold a PlayerBlock.
            bool playerMoved = !(logic.Board.GetBlock(start) is PlayerBlock);

            if (forcePlaceCrate == false)
            {
                if (playerMoved)
                {
                    // With fewer crates placed than needed, a best cost above actionsRemaining and
                    // no nasty move, a new crate is also forced unless some active crate lies near
                    // the start.
                    if (player.PlayerBlocks.Count < gameSetup.cratesToGetHome &&
                        bestRouteCost > actionsRemaining &&
                        doingNastyMove == false)
                    {
                        int playerBlockIterator;
                        bool isNearCrate = false;
                        for (playerBlockIterator = 0; playerBlockIterator < player.PlayerBlocks.Count; playerBlockIterator++)
                        {
                            PlayerBlock playerBlock = player.PlayerBlocks[playerBlockIterator];
                            if (playerBlock.AtHome == true || playerBlock.AiPosition == home)
                            {
                                continue;
                            }

                            Vector2 diff = playerBlock.AiPosition - start;
                            // Near means squared distance under 12: an offset of (3, 1) gives 10
                            // and counts, (3, 2) gives 13 and does not.
                            if (diff.LengthSquared() < 12)
                            {
                                isNearCrate = true;
                                break;
                            }
                        }

                        if (!isNearCrate)
                        {
                            forcePlaceCrate = true;
                        }
                    }
                }
            }

            if (forcePlaceCrate)
            {
                // If the start is occupied the forced placement is dropped and the earlier best
                // action stands, which may be SkipTurn.
                if (playerMoved)
                {
                    bestAction = AIAction.PlaceNewCrate;
                    bestCrateIndex = 0;
                }
            }

            // Any action other than a neutral placement ends the pin.
            if (bestAction != AIAction.PlaceNeutralBlock)
            {
                placedNeutralBlockForCrate = -1;
            }
            switch (bestAction)
            {
                case AIAction.PlaceNewCrate:
                    AIBoard.Print("Action for {0} player is {1}", player.PlayerColour.ToString(), bestAction.ToString());
                    break;
                case AIAction.MoveCrate:
                    AIBoard.Print("Action for {0} player is {1} with crate {2}", player.PlayerColour.ToString(), bestAction.ToString(), bestCrateIndex - 1);
                    // Remembers where the moved crate is now, so a later move straight back there
                    // is rejected by AsynchEvaluateRoute.
                    previousCratePositions[(int)player.PlayerColour, bestCrateIndex - 1] = player.PlayerBlocks[bestCrateIndex - 1].AiPosition;
                    break;
                case AIAction.PlaceNeutralBlock:
                    placedNeutralBlockForCrate = newPlaceNeutralBlockForCrate;
                    if (doingNastyMove)
                    {
                        doneNastyActionCount++;
                    }
                    AIBoard.Print("Action for {0} player is {1} with crate {2}", player.PlayerColour.ToString(), bestAction.ToString(), placedNeutralBlockForCrate);
                    break;
                case AIAction.SkipTurn:
                    AIBoard.Print("No action for {0} player", player.PlayerColour.ToString());
                    break;
            }

            AIBoard.Print("**********************************");

            //ASYNCH
            ResetAsync_Action(logic.TurnNumber);

            // The nasty-action count is cleared when actionsRemaining is 1.
            if (actionsRemaining == 1)
            {
                doneNastyActionCount = 0;
            }

            actionPosition = bestActionPosition;
            crateIndex = bestCrateIndex;
            return bestAction;
        }


        /// <summary>
        /// Get an Action for single Crate
        /// </summary>
        private AIAction DetermineActionForCrate_Async(Vector2 start, Vector2 home, int actionsRemaining, int neutralBlockCount, float timeRemaining)
        {
            // Runs one per-crate stage. Strategies are tried in this order where they apply: a
            // direct route home, a neutral block near home, a substitute goal near home, a goal
            // part way along the cheating route, a neutral block in line with the crate, a block
            // that shortens the route, and the cheating route itself.
            switch (asynchStage)
            {
                case AIAsynchStage.StartCrate:
                    return AsynchStartCrate(start, home);
                case AIAsynchStage.RouteHome:
                    return AsynchRouteHome();
                case AIAsynchStage.RouteNearHome:
                    return AsynchRouteNearHome(home, neutralBlockCount);
                case AIAsynchStage.RouteNearHomeLoop:
                    return AsynchRouteNearHomeLoop();
                case AIAsynchStage.RouteFindCloseToHome:
                    return AsynchRouteFindCloseToHome(home);
                case AIAsynchStage.RouteFindCloseToHomeLoop:
                    return AsynchRouteFindCloseToHomeLoop(home);
                case AIAsynchStage.RoutePartwayHome:
                    return AsynchRoutePartwayHome(home, timeRemaining);
                case AIAsynchStage.RoutePartwayHomeOuter:
                    return AsynchRoutePartwayHomeOuter(home, timeRemaining);
                case AIAsynchStage.RoutePartwayHomeInner:
                    return AsynchRoutePartwayHomeInner(home);
                case AIAsynchStage.RouteNearbyNeutrals:
                    return AsynchRouteNearbyNeutrals(neutralBlockCount);
                case AIAsynchStage.RouteNearbyNeutralsOuter:
                    return AsynchRouteNearbyNeutralsOuter();
                case AIAsynchStage.RouteNearbyNeutralsInner:
                    return AsynchRouteNearbyNeutralsInner();
                case AIAsynchStage.ImproveRoute:
                    return AsynchImproveRoute(home, neutralBlockCount, timeRemaining);
                case AIAsynchStage.ImproveRouteOuter:
                    return AsynchImproveRouteOuter(home, actionsRemaining);
                case AIAsynchStage.ImproveRouteInner:
                    return AsynchImproveRouteInner(home);
                case AIAsynchStage.CheatRoute:
                    return AsynchCheatRoute(neutralBlockCount, actionsRemaining);
                case AIAsynchStage.EndCrate:

                    //make sure that cells with balls on have a suitable route value again
                    if (cratePos == start)
                    {
                        //except this if we're sitting on the start cell and re-asking for a move :-(
                        routeFinder[cratePt.X, cratePt.Y] = PathFinder.PermaBlocked;
                    }
                    else
                    {
                        // Otherwise the crate's cell goes back to PlayerBlocked, undoing
                        // AsynchStartCrate; the returned action is never Thinking, which ends the
                        // crate search.
                        routeFinder[cratePt.X, cratePt.Y] = PathFinder.PlayerBlocked;
                    }

                    return currentCrateAction;
            }

            return AIAction.SkipTurn;
        }

        #region Asych Action Sub States for SingleCrate

        private AIAction AsynchStartCrate(Vector2 start, Vector2 home)
        {
            currentCrateAction = AIAction.SkipTurn;
            currentCrateResult = AIAction.Thinking;

            goal = home;
            cratePos = playerCrate.AiPosition;

            searchCrateRoute.Clear();
            currentRoute.Clear();

            // The crate's own cell is opened to Clear for the searches, except on the start cell,
            // which keeps PermaBlocked, the value Update(GameBoard) gives start cells.
            byte ballValue = PathFinder.Clear;
            if (cratePos == start)
            {
                ballValue = PathFinder.PermaBlocked;
            }

            cratePt.X = (sbyte)(cratePos.X + 1);
            cratePt.Y = (sbyte)(cratePos.Y + 1);
            routeFinder[cratePt.X, cratePt.Y] = ballValue;
            asynchStage = AIAsynchStage.RouteHome;
            // cheatRouteA is computed once per crate and read by the close-to-home, part-way and
            // cheat-route stages.
            GetRoute(cratePos, goal, true, cheatRouteA);
            return AIAction.Thinking;
        }

        private AIAction AsynchRouteHome()
        {
            //STAGE 1 OF CRATE ACTIONS
            GetRoute(cratePos, goal, false, currentRoute);

            if (currentRoute.Count == 0)
            {
                AIBoard.Print("    No route to Home");
            }
            else
            {
                AIBoard.Print("    Route home length: {0}", currentRoute.Count);
            }
            currentCrateActionPosition = cratePos;

            costAdd = 0;
            findNearSearchIndex = 0;
            // Without a direct route the near-home and fallback strategies run; with one, the
            // search goes on to the neutral-block improvements.
            if (currentRoute.Count == 0)
            {
                asynchStage = AIAsynchStage.RouteNearHome;
            }
            else
            {
                asynchStage = AIAsynchStage.RouteNearbyNeutrals;
            }

            return AIAction.Thinking;
        }

        /// <summary>
        /// Chooses the near-home strategy when the crate is within squared distance 9 of home and a
        /// neutral block is available; offsets (2, 2) = 8 and (3, 0) = 9 qualify, (2, 3) = 13 does
        /// not.
        /// </summary>
        private AIAction AsynchRouteNearHome(Vector2 home, int neutralBlockCount)
        {
            //STAGE 2 OF CRATE ACTIONS
            if ((cratePos - home).LengthSquared() <= 9 && neutralBlockCount > 0)
            {
                AIBoard.Print("    Near home strategy");
                findNearSearchIndex = 1; //SKIP START
                placeNeutralPt = bPoint.Zero;
                searchCrateRoute.Clear();
                asynchStage = AIAsynchStage.RouteNearHomeLoop;
            }
            else
            {
                asynchStage = AIAsynchStage.RouteFindCloseToHome;
            }

            return AIAction.Thinking;
        }

        private AIAction AsynchRouteNearHomeLoop()
        {
            // Tries one clear cell around home per call: blocks it, routes home without cheating,
            // and keeps the shortest route together with its cell.
            sbyte x = (sbyte)(goal.X + 1);
            sbyte y = (sbyte)(goal.Y + 1);

            sbyte foundX = x, foundY = y;

            if (findNearSearchIndex < findClearCount)
            {
                int i = FindClearNearest(x, y, findNearSearchIndex, out foundX, out foundY);
                if (i > -1)
                {
                    if (routeFinder[foundX, foundY] != PathFinder.Clear)
                    {
                        asynchStage = AIAsynchStage.RoutePartwayHome;
                        return AIAction.Thinking;
                    }

                    // The cell is blocked only for this one search and reopened at once, so the
                    // grid is unchanged between calls.
                    routeFinder[foundX, foundY] = PathFinder.TempBlocked;
                    GetRoute(cratePos, goal, false, currentRoute);
                    routeFinder[foundX, foundY] = PathFinder.Clear;

                    if (currentRoute.Count > 0)
                    {
                        if (searchCrateRoute.Count == 0 ||
                            currentRoute.Count < searchCrateRoute.Count)
                        {
                            searchCrateRoute.CopyFrom(currentRoute);
                            placeNeutralPt.X = foundX;
                            placeNeutralPt.Y = foundY;
                        }
                    }
                    findNearSearchIndex = i + 1;
                    return AIAction.Thinking;
                }

            }

            if (searchCrateRoute.Count > 0)
            {
                AIBoard.Print("    Successful near home strategy :-)");
                currentRoute.CopyFrom(searchCrateRoute);
                currentCrateAction = AIAction.PlaceNeutralBlock;
                currentCrateActionPosition.X = placeNeutralPt.X - 1;
                currentCrateActionPosition.Y = placeNeutralPt.Y - 1;

                // findNearSearchIndex is one past the last candidate tried, so the extra cost is 1
                // when that candidate had index 7 or below and 2 otherwise.
                if (findNearSearchIndex <= 8)
                {
                    costAdd = 1;
                }
                else
                {
                    costAdd = 2;
                }
                asynchStage = AIAsynchStage.RouteNearbyNeutrals;
            }
            else
            {
                AIBoard.Print("    Unsuccessful near home strategy :-(");
                currentRoute.Clear();
                asynchStage = AIAsynchStage.RouteNearbyNeutrals;
            }

            return AIAction.Thinking;
        }

        /// <summary>
        /// Far crates with no route try substitute goals around home; a near crate without a route
        /// reaches here only when no neutral blocks are left, and goes to the part-way strategy.
        /// </summary>
        private AIAction AsynchRouteFindCloseToHome(Vector2 home)
        {
            //STAGE 3 OF CRATE ACTIONS
            if (currentRoute.Count == 0 && ((cratePos - home).LengthSquared() > 9))
            {
                AIBoard.Print("    Find close to home strategy");
                findNearSearchIndex = 1; //SKIP START
                goal = home;
                searchCrateRoute.Clear();
                placeNeutralPt = bPoint.Zero;
                asynchStage = AIAsynchStage.RouteFindCloseToHomeLoop;
            }
            else
            {
                if (currentRoute.Count == 0)
                {
                    asynchStage = AIAsynchStage.RoutePartwayHome;
                }
                else
                {
                    asynchStage = AIAsynchStage.RouteNearbyNeutrals;
                }
            }

            return AIAction.Thinking;
        }

        private AIAction AsynchRouteFindCloseToHomeLoop(Vector2 home)
        {
            // Tries one cell around home as a substitute goal per call. A candidate is kept when
            // the crate reaches it directly by the shortest route so far, and a cheating route
            // from it to home exists that is shorter than cheatRouteA or cheatRouteA is empty.
            if (findNearSearchIndex < findClearCount)
            {
                sbyte x = (sbyte)(home.X + 1);
                sbyte y = (sbyte)(home.Y + 1);

                sbyte foundX = x, foundY = y;
                int i = FindClearNearest(x, y, findNearSearchIndex, out foundX, out foundY);
                if (i > -1)
                {
                    possibleGoal.X = foundX - 1;
                    possibleGoal.Y = foundY - 1;

                    GetRoute(cratePos, possibleGoal, false, currentRoute);

                    findNearSearchIndex = i + 1;
                    if (currentRoute.Count > 0)
                    {
                        GetRoute(possibleGoal, home, true, cheatRouteB);

                        if (searchCrateRoute.Count == 0 ||
                            currentRoute.Count < searchCrateRoute.Count)
                        {
                            if (cheatRouteB.Count > 0)
                            {
                                if (cheatRouteA.Count == 0 || cheatRouteB.Count < cheatRouteA.Count)
                                {
                                    searchCrateRoute.CopyFrom(currentRoute);
                                    // goal now points at the substitute cell, so the later stages
                                    // route to it instead of home.
                                    goal = possibleGoal;
                                }
                            }
                        }
                    }
                    return AIAction.Thinking;
                }
            }

            if (searchCrateRoute.Count > 0)
            {
                AIBoard.Print("    Successful find close to home strategy :-)");
                currentRoute.CopyFrom(searchCrateRoute);

                if (findNearSearchIndex <= 8)
                {
                    costAdd = 1;
                }
                else
                {
                    costAdd = 2;
                }
                asynchStage = AIAsynchStage.RouteNearbyNeutrals;
            }
            else
            {
                AIBoard.Print("    Unsuccessful find close to home strategy :-(");
                asynchStage = AIAsynchStage.RoutePartwayHome;
            }

            return AIAction.Thinking;
        }

        /// <summary>
        /// Needs a cheating route home and more than 5 time remaining; it then walks back along
        /// cheatRouteA from its end.
        /// </summary>
        private AIAction AsynchRoutePartwayHome(Vector2 home, float timeRemaining)
        {
            //STAGE 4 OF CRATE ACTIONS
            if (cheatRouteA.Count > 0 &&
                timeRemaining > 5.0f)
            {
                AIBoard.Print("    Part-way strategy");
                currentRoute.Clear();

                goal = home;
                findNearSearchIndex = 1; //SKIP START		
                // Starts at the last point; the Outer stage decrements before using the index, so
                // the final point is never a goal.
                routeIndex = cheatRouteA.Count - 1;

                asynchStage = AIAsynchStage.RoutePartwayHomeOuter;
            }
            else
            {
                asynchStage = AIAsynchStage.RouteNearbyNeutrals;
            }

            return AIAction.Thinking;
        }

        private AIAction AsynchRoutePartwayHomeOuter(Vector2 home, float timeRemaining)
        {
            // Steps back one point per attempt, or two when 15 or less time remains, and adds the
            // step to costAdd for each point tried. Example: a cheatRouteA of 10 points with
            // plenty of time tries indices 8, 7, 6 and so on down to 2.
            int countDownBy = 1;
            if (timeRemaining <= 15.0f)
            {
                countDownBy = 2;
            }
            routeIndex -= countDownBy;

            if (currentRoute.Count == 0 && routeIndex > 1)
            {
                goal.X = cheatRouteA[routeIndex].X - 1;
                goal.Y = cheatRouteA[routeIndex].Y - 1;

                GetRoute(cratePos, goal, false, currentRoute);
                costAdd += countDownBy;

                findNearSearchIndex = 1; //SKIP START	
                if (currentRoute.Count == 0)
                {
                    asynchStage = AIAsynchStage.RoutePartwayHomeInner;

                    return AIAction.Thinking;
                }
            }

            if (currentRoute.Count > 0)
            {
                AIBoard.Print("    Successful part-way strategy :-)");
                asynchStage = AIAsynchStage.RouteNearbyNeutrals;
            }
            else if (routeIndex < 1)
            {
                AIBoard.Print("    Unsuccessful part-way strategy :-(");
                goal = home;
                costAdd = 0;
                asynchStage = AIAsynchStage.RouteNearbyNeutrals;
            }
            else
            {
                // Index 1 with no route yet lands here and is retried next call, which moves the
                // index below 1 and ends the strategy.
                return AIAction.Thinking;
            }

            return AIAction.Thinking;
        }

        /// <summary>
        /// Looks in the first ring around the part-way point for a clear cell nearer that point
        /// than the crate is, by Manhattan distance, and tries routing the crate there.
        /// </summary>
        private AIAction AsynchRoutePartwayHomeInner(Vector2 home)
        {
            sbyte x = (sbyte)(goal.X + 1);
            sbyte y = (sbyte)(goal.Y + 1);

            sbyte foundX = x, foundY = y;

            if (currentRoute.Count == 0 && findNearSearchIndex < findClearCloseCount)
            {
                int i = FindClearNearest(x, y, findNearSearchIndex, out foundX, out foundY);
                if (i > -1)
                {
                    // Ring cells lie 1 or 2 away, so a crate already next to the part-way point
                    // rules out every candidate.
                    int currentCrateDistance = Math.Abs(cratePt.X - x) + Math.Abs(cratePt.Y - y);
                    int clearPointDistance = Math.Abs(foundX - x) + Math.Abs(foundY - y);
                    if (clearPointDistance < currentCrateDistance)
                    {
                        possibleGoal.X = foundX - 1;
                        possibleGoal.Y = foundY - 1;
                        GetRoute(cratePos, possibleGoal, false, currentRoute);
                    }

                    findNearSearchIndex = i + 1;
                }
                else
                {
                    asynchStage = AIAsynchStage.RoutePartwayHomeOuter;
                }

            }

            if (currentRoute.Count > 0)
            {
                goal = possibleGoal;
                AIBoard.Print("        Part Cost: {0}+{1}", currentRoute.Count, costAdd);
            }

            // Returns to the Outer stage once a route is found or the ring is used up.
            if (currentRoute.Count > 0 || findNearSearchIndex >= findClearCloseCount)
            {
                asynchStage = AIAsynchStage.RoutePartwayHomeOuter;
            }
            return AIAction.Thinking;
        }

        private AIAction AsynchRouteNearbyNeutrals(int neutralBlockCount)
        {
            // Runs unless a neutral placement is already planned or none are available; the
            // current route, possibly empty, is kept in routeCopy as the baseline.
            if (neutralBlockCount > 0 && currentCrateAction != AIAction.PlaceNeutralBlock)
            {
                AIBoard.Print("    Neutral block nearby strategy");

                checkPt = cratePt;
                placeNeutralPt = bPoint.Zero;
                searchCrateRoute.Clear();
                routeCopy.CopyFrom(currentRoute);
                directionIndex = -1;
                asynchStage = AIAsynchStage.RouteNearbyNeutralsOuter;
            }
            else
            {
                asynchStage = AIAsynchStage.ImproveRoute;
            }

            return AIAction.Thinking;
        }

        private AIAction AsynchRouteNearbyNeutralsOuter()
        {
            // Each direction starts at the cell next to the crate; the Inner stage then walks
            // outward.
            checkPt = cratePt;
            directionIndex++;
            if (directionIndex < 4)
            {
                checkPt.X += directions[directionIndex, 0];
                checkPt.Y += directions[directionIndex, 1];

                //next loop
                asynchStage = AIAsynchStage.RouteNearbyNeutralsInner;
            }
            else
            {
                if (searchCrateRoute.Count > 0)
                {
                    AIBoard.Print("    Successful neutral block nearby strategy");
                    currentRoute.CopyFrom(searchCrateRoute);

                    bPoint fromRoutePt = bPoint.Zero;
                    bPoint neutralBlockPt = bPoint.Zero;

                    // Judges the first step of the adopted route: if the cell beyond that step's
                    // point is Clear, a neutral block is planned at placeNeutralPt; otherwise the
                    // crate moves straight to the first route point.
                    fromRoutePt.X = currentRoute[1].X;
                    fromRoutePt.Y = currentRoute[1].Y;
                    if (PathNeedsNeutralBlock(cratePt, fromRoutePt, out neutralBlockPt))
                    {
                        AIBoard.Print("        placing neutral block.");
                        currentCrateAction = AIAction.PlaceNeutralBlock;
                        currentCrateActionPosition.X = placeNeutralPt.X - 1;
                        currentCrateActionPosition.Y = placeNeutralPt.Y - 1;
                        costAdd++;
                    }
                    else
                    {
                        AIBoard.Print("        but no placing of neutral block.");
                        currentCrateAction = AIAction.MoveCrate;
                        currentCrateActionPosition.X = fromRoutePt.X - 1;
                        currentCrateActionPosition.Y = fromRoutePt.Y - 1;
                    }
                }
                else
                {
                    AIBoard.Print("    Unsuccessful neutral block nearby strategy");
                    currentRoute.CopyFrom(routeCopy);
                }

                asynchStage = AIAsynchStage.ImproveRoute;
            }

            return AIAction.Thinking;
        }

        private AIAction AsynchRouteNearbyNeutralsInner()
        {
            // Walks out from the crate while cells are Clear, and the candidate is the cell after
            // a clear one, so with the crate at c the cells c+2d, c+3d and onward are tried until
            // a non-clear cell ends the direction.
            if (routeFinder[checkPt.X, checkPt.Y] == PathFinder.Clear)
            {
                checkPt.X += directions[directionIndex, 0];
                checkPt.Y += directions[directionIndex, 1];

                if (routeFinder[checkPt.X, checkPt.Y] == PathFinder.Clear)
                {
                    routeFinder[checkPt.X, checkPt.Y] = PathFinder.TempBlocked;
                    GetRoute(cratePos, goal, false, currentRoute);
                    routeFinder[checkPt.X, checkPt.Y] = PathFinder.Clear;

                    // A candidate must give a route, beat the baseline by at least 2 (or there is
                    // no baseline) and beat the best found so far.
                    if (currentRoute.Count > 0 &&
                        (routeCopy.Count == 0 || currentRoute.Count + 1 < routeCopy.Count) &&
                        (searchCrateRoute.Count == 0 || currentRoute.Count < searchCrateRoute.Count))
                    {
                        searchCrateRoute.CopyFrom(currentRoute);
                        placeNeutralPt = checkPt;
                    }
                }
                else
                {
                    asynchStage = AIAsynchStage.RouteNearbyNeutralsOuter;
                }

            }
            else
            {
                asynchStage = AIAsynchStage.RouteNearbyNeutralsOuter;
            }

            return AIAction.Thinking;
        }

        private AIAction AsynchImproveRoute(Vector2 home, int neutralBlockCount, float timeRemaining)
        {
            // Routes longer than 3 get the block-improvement search when time exceeds 15 and
            // neutral blocks remain; otherwise a route of at least 2 points is priced at once. A
            // one-point route leaves the cost at int.MaxValue.
            if (currentRoute.Count > 3 && currentCrateAction != AIAction.PlaceNeutralBlock && timeRemaining > 15.0f)
            {
                currentCrateAction = AIAction.MoveCrate;
                currentCrateActionPosition.X = currentRoute[1].X - 1;
                currentCrateActionPosition.Y = currentRoute[1].Y - 1;

                if (neutralBlockCount > 0)
                {
                    AIBoard.Print("    Improve route");
                    improveDirection = bPoint.Zero;
                    placeNeutralPt = bPoint.Zero;
                    searchCrateRoute.Clear();
                    routeCopy.CopyFrom(currentRoute);
                    fromPt = cratePt;
                    routeIndex = 0;
                    asynchStage = AIAsynchStage.ImproveRouteOuter;

                    return AIAction.Thinking;
                }
                else
                {
                    currentCrateRouteCost = currentRoute.Count + costAdd;

                    // A first step onto a PlayerBlocked cell costs 2 extra.
                    if (routeFinder[currentRoute[1].X, currentRoute[1].Y] == PathFinder.PlayerBlocked)
                    {
                        currentCrateRouteCost += 2;
                    }

                    AIBoard.Print("    Route cost: {0}", currentCrateRouteCost);
                }
            }
            else if (currentRoute.Count >= 2)
            {
                if (currentCrateAction != AIAction.PlaceNeutralBlock)
                {
                    currentCrateAction = AIAction.MoveCrate;
                    currentCrateActionPosition.X = currentRoute[1].X - 1;
                    currentCrateActionPosition.Y = currentRoute[1].Y - 1;
                }

                currentCrateRouteCost = currentRoute.Count + costAdd;

                if (routeFinder[currentRoute[1].X, currentRoute[1].Y] == PathFinder.PlayerBlocked)
                {
                    currentCrateRouteCost += 2;
                }

                AIBoard.Print("    Route cost: {0}", currentCrateRouteCost);
            }
            else if (currentRoute.Count == 0)
            {
                AIBoard.Print("    No standard route");
            }

            asynchStage = AIAsynchStage.CheatRoute;

            return AIAction.Thinking;
        }

        private AIAction AsynchImproveRouteOuter(Vector2 home, int actionsRemaining)
        {
            routeIndex++;

            // Walks routeCopy points before index actionsRemaining - 1 and hands each segment to
            // the Inner stage; with 5 actions remaining, points 1 to 3 are walked.
            if (routeIndex < routeCopy.Count && routeIndex < actionsRemaining - 1) //last one is always the same as currentCrate position
            {
                toPt.X = routeCopy[routeIndex].X;
                toPt.Y = routeCopy[routeIndex].Y;

                moveDirection = bPoint.Zero;
                if (toPt.X < fromPt.X)
                {
                    moveDirection.X = -1;
                }
                else if (toPt.X > fromPt.X)
                {
                    moveDirection.X = 1;
                }
                else if (toPt.Y < fromPt.Y)
                {
                    moveDirection.Y = -1;
                }
                else if (toPt.Y > fromPt.Y)
                {
                    moveDirection.Y = 1;
                }

                // testPt is advanced once here and again in the Inner stage before testing, so the
                // cell next to fromPt is never tried.
                testPt = fromPt;

                testPt.X += moveDirection.X;
                testPt.Y += moveDirection.Y;
                asynchStage = AIAsynchStage.ImproveRouteInner;
            }
            else
            {
                //we've now ended this stage
                if (searchCrateRoute.Count > 0)
                {
                    currentRoute.CopyFrom(searchCrateRoute);
                    //OK, now see what the first action is on the improved route... it may also be a neutral block :-p
                    //using searchCrateRoute allows us to do this
                    bool needNeutralBlock = false;
                    // Checks only the steps that fit in the remaining actions; if any needs a
                    // blocking cell the plan places a neutral block at placeNeutralPt, otherwise
                    // it moves to the first route point.
                    for (int i = 0; i < currentRoute.Count - 1 && i < actionsRemaining; i++)
                    {
                        bPoint fromPoint = bPoint.Zero;
                        bPoint toPoint = bPoint.Zero;
                        bPoint neutralBlockPoint = bPoint.Zero;
                        fromPoint.X = currentRoute[i].X;
                        fromPoint.Y = currentRoute[i].Y;
                        toPoint.X = currentRoute[i + 1].X;
                        toPoint.Y = currentRoute[i + 1].Y;
                        if (PathNeedsNeutralBlock(fromPoint, toPoint, out neutralBlockPoint))
                        {
                            needNeutralBlock = true;
                            break;
                        }
                    }

                    if (needNeutralBlock)
                    {
                        AIBoard.Print("    Found new better currentRoute by placing neutral block.");
                        currentCrateAction = AIAction.PlaceNeutralBlock;
                        currentCrateActionPosition.X = placeNeutralPt.X - 1;
                        currentCrateActionPosition.Y = placeNeutralPt.Y - 1;
                        costAdd++;
                    }
                    else
                    {
                        AIBoard.Print("    New better route did not need neutral block.");
                        currentCrateAction = AIAction.MoveCrate;
                        currentCrateActionPosition.X = currentRoute[1].X - 1;
                        currentCrateActionPosition.Y = currentRoute[1].Y - 1;
                    }
                    AIBoard.Print("    New better currentRoute length: {0}", currentRoute.Count);
                }
                else
                {
                    currentRoute.CopyFrom(routeCopy);
                }

                // The cost adds costAdd and the PlayerBlocked penalty whichever route was kept.
                currentCrateRouteCost = currentRoute.Count + costAdd;

                if (routeFinder[currentRoute[1].X, currentRoute[1].Y] == PathFinder.PlayerBlocked)
                {
                    currentCrateRouteCost += 2;
                }

                AIBoard.Print("    Route cost: {0}", currentCrateRouteCost);
                asynchStage = AIAsynchStage.CheatRoute;
            }

            return AIAction.Thinking;
        }

        private AIAction AsynchImproveRouteInner(Vector2 home)
        {
            // Tries the next cell toward toPt as a temporary block and keeps routes that beat the
            // baseline by at least 2 and the best so far.
            if (testPt != toPt) //advance by direction until reach toPt
            {

                testPt.X += moveDirection.X;
                testPt.Y += moveDirection.Y;

                if (routeFinder[testPt.X, testPt.Y] != PathFinder.Clear)
                {
                    return AIAction.Thinking;
                }
                routeFinder[testPt.X, testPt.Y] = PathFinder.TempBlocked;
                GetRoute(cratePos, goal, false, currentRoute);
                routeFinder[testPt.X, testPt.Y] = PathFinder.Clear;

                if (currentRoute.Count > 0 &&
                    currentRoute.Count + 1 < routeCopy.Count &&
                    (searchCrateRoute.Count == 0 || currentRoute.Count < searchCrateRoute.Count))
                {
                    searchCrateRoute.CopyFrom(currentRoute);
                    placeNeutralPt = testPt;
                }
            }
            else
            {
                //we've now reached toPt, so test past toPt, now make our current pos the new fromPt
                fromPt = toPt;

                //next stage of the routeCopy processing loop
                asynchStage = AIAsynchStage.ImproveRouteOuter;
            }

            return AIAction.Thinking;
        }

        private AIAction AsynchCheatRoute(int neutralBlockCount, int actionsRemaining)
        {
            // Prices the cheating route to home at one per point plus one per step whose cell
            // beyond is Clear. It replaces the current plan if there is none or it is cheaper;
            // only a block needed on the very first step makes the action a neutral placement.
            asynchStage = AIAsynchStage.EndCrate;
            if (cheatRouteA.Count == 0)
            {
                return AIAction.Thinking;
            }

            //examine the cheatRoute for cost...
            AIBoard.Print("    Evaluating cheat route.");

            int routeCost = cheatRouteA.Count;
            bPoint firstNeutralBlockPoint = bPoint.Zero;
            bool needNeutralBlock = false;
            int inBlockCount = 0;
            for (int i = 0; i < cheatRouteA.Count - 1; i++)
            {
                bPoint fromPoint = bPoint.Zero;
                bPoint toPoint = bPoint.Zero;
                bPoint neutralBlockPoint = bPoint.Zero;
                fromPoint.X = cheatRouteA[i].X;
                fromPoint.Y = cheatRouteA[i].Y;
                toPoint.X = cheatRouteA[i + 1].X;
                toPoint.Y = cheatRouteA[i + 1].Y;
                if (PathNeedsNeutralBlock(fromPoint, toPoint, out neutralBlockPoint))
                {
                    routeCost++;

                    if (i == 0)
                    {
                        firstNeutralBlockPoint = neutralBlockPoint;
                        needNeutralBlock = true; //only store the FIRST neutralBlockPoint
                    }

                    // inBlockCount counts block steps that fit in the budget, each using an extra
                    // action. Example with 5 actions and blocks needed on steps 0, 2 and 3: step 0
                    // counts (5 to 3), step 1 uses one (2), step 2 counts (2 to 0), step 3 does
                    // not.
                    if (actionsRemaining > 0)
                    {
                        inBlockCount++;
                        actionsRemaining--;
                    }
                }
                actionsRemaining--;
            }

            if (inBlockCount > neutralBlockCount)
            {
                AIBoard.Print("    Cheat route needs more neutral blocks than are available.");
                return AIAction.Thinking;
            }

            // routeCost is compared without the PlayerBlocked penalty, which is added only once
            // the cheat route is adopted.
            if (currentRoute.Count == 0 || currentCrateRouteCost > routeCost)
            {
                currentRoute.CopyFrom(cheatRouteA);
                if (needNeutralBlock)
                {
                    AIBoard.Print("    Using cheat route with neutral block. Cost is {0}", routeCost);
                    currentCrateAction = AIAction.PlaceNeutralBlock;
                    currentCrateActionPosition.X = firstNeutralBlockPoint.X - 1;
                    currentCrateActionPosition.Y = firstNeutralBlockPoint.Y - 1;
                }
                else
                {
                    AIBoard.Print("    Using cheat route. Cost is {0}", routeCost);
                    currentCrateAction = AIAction.MoveCrate;
                    currentCrateActionPosition.X = currentRoute[1].X - 1;
                    currentCrateActionPosition.Y = currentRoute[1].Y - 1;
                }
                currentCrateRouteCost = routeCost;

                if (routeFinder[currentRoute[1].X, currentRoute[1].Y] == PathFinder.PlayerBlocked)
                {
                    currentCrateRouteCost += 2;
                }
            }
            else
            {
                AIBoard.Print("    Cheat route too expensive: {0}", routeCost);
            }
            return AIAction.Thinking;
        }

        #endregion

        #region Helper Routines

        private bool PathNeedsNeutralBlock(bPoint from, bPoint to, out bPoint neutralBlockPt)
        {
            // Finds the cell one step beyond to along the direction from from, returns it in
            // neutralBlockPt and reports whether it is Clear. Example: from (3, 5) to (3, 8)
            // checks (3, 9); X decides for any non-zero dx, and equal points check Y - 1.
            int dx = to.X - from.X;
            int dy = to.Y - from.Y;

            neutralBlockPt = to;

            if (dx == 0)
            {
                if (dy > 0)
                {
                    neutralBlockPt.Y++;
                }
                else
                {
                    neutralBlockPt.Y--;
                }
            }
            else if (dx > 0)
            {
                neutralBlockPt.X++;
            }
            else
            {
                neutralBlockPt.X--;
            }

            return routeFinder[neutralBlockPt.X, neutralBlockPt.Y] == PathFinder.Clear;
        }
        #endregion

        #region Async Helpers

        private int FindClearNearest(sbyte x, sbyte y, int findStartIndex, out sbyte clearX, out sbyte clearY)
        {
            // Scans findClear from findStartIndex for the first offset from (x, y) that lies
            // inside the padded grid, is Clear and is not the current crate's cell; returns its
            // index and cell, or -1 with (x, y) echoed back. Callers pass the returned index + 1
            // to continue on the next call.
            clearX = x;
            clearY = y;
            for (int i = findStartIndex; i < findClearCount; i++)
            {
                sbyte newX = (sbyte)(x + (sbyte)findClear[i].X);
                sbyte newY = (sbyte)(y + (sbyte)findClear[i].Y);

                if (newX >= 0 && newX < width && newY >= 0 && newY < height)
                {
                    if (routeFinder[newX, newY] == PathFinder.Clear)
                    {
                        if (newX != cratePt.X || newY != cratePt.Y)
                        {
                            clearX = newX;
                            clearY = newY;
                            return i;
                        }
                    }
                }
            }

            return -1;
        }


        #endregion


    }
}
