using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace BlockSlider.Algorithms
{
    /// <summary>
    /// A point on the grid stored as signed bytes.
    /// </summary>
    public struct bPoint
    {
        #region Members
        /// <summary>
        /// X of the point.
        /// </summary>
        public sbyte X;
        /// <summary>
        /// Y of the point.
        /// </summary>
        public sbyte Y;
        #endregion
        
        /// <summary>
        /// Do register constructor.
        /// </summary>
        /// <param name="x">Row X of block in grid.</param>
        /// <param name="y">Column Y of block in grid.</param>
        public bPoint(int x, int y)
        {
            // The int is narrowed to sbyte, so values outside -128 to 127 wrap; grid coordinates
            // must stay in that range.
            X = (sbyte)x;
            Y = (sbyte)y;
        }

        /// <summary>
        /// Do register constructor.
        /// </summary>
        /// <param name="x">Row X of block in grid.</param>
        /// <param name="y">Column Y of block in grid.</param>
        public bPoint(sbyte x, sbyte y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="copy">Object to replicate.</param>
        public bPoint(bPoint copy)
        {
            X = copy.X;
            Y = copy.Y;
        }
 
        /// <summary>
        /// InEquality operator.
        /// </summary>
        /// <param name="a">First point.</param>
        /// <param name="b">Second point.</param>
        /// <returns>True of the two points are not the same.</returns>
        public static bool operator !=(bPoint a, bPoint b)
        {
            return !(a == b);
        }
        
        /// <summary>
        /// Equality operator.
        /// </summary>
        /// <param name="a">First point.</param>
        /// <param name="b">Second point.</param>
        /// <returns>True of the two points are the same.</returns>
        public static bool operator ==(bPoint a, bPoint b)
        {
            return a.Equals(b);
        }
        
        /// <summary>
        /// Vector addition operator.
        /// </summary>
        /// <param name="value1">First point.</param>
        /// <param name="value2">Second point.</param>
        /// <returns>New point that is the sum of the first and second.</returns>
        static public bPoint operator +(bPoint value1, bPoint value2)
        {
            // Zero is returned by value, so assigning into result never alters the shared Zero.
            bPoint result = bPoint.Zero;
            // The sum is narrowed back to sbyte; in an unchecked context 127 + 1 wraps to -128.
            result.X = (sbyte)(value1.X + value2.X);
            result.Y = (sbyte)(value1.Y + value2.Y);
            return result;
        }

        /// <summary>
        /// Return a zero'd bPoint;
        /// </summary>
        public static bPoint Zero { get { return zero; } }
        static bPoint zero = new bPoint();
        
        /// <summary>
        /// Equality check against an arbitrary object; always false.
        /// </summary>
        /// <param name="obj">Object to compare.</param>
        /// <returns>False.</returns>
        public override bool Equals(Object obj)
        {
            return false;
        }

        /// <summary>
        /// Equality check of current class.
        /// </summary>
        /// <param name="other">Class to check if its the same.</param>
        /// <returns>True if this class is the same as the given class.</returns>
        public bool Equals(bPoint other)
        {
            return (other.X == X && other.Y == Y);
        }

        /// <summary>
        /// Get a unique hash code for this point.
        /// </summary>
        /// <returns>Hashcode.</returns>
        public override int GetHashCode()
        {
            // X fills the low byte and Y the next byte, so for non-negative coordinates (3, 2)
            // hashes to 3 | (2 << 8) = 515.
            return (ushort)X | (((ushort)Y) << 8); ;
        }        
    }
    
    /// <summary>
    /// Route class that contains all the nodes in a found route.
    /// </summary>
    public class PathFinderRoute
    {
        // The nodes.
        private PathFinderNode[] innerList;
        
        // Number of nodes in the inner list.
        private int count;
        
        /// <summary>
        /// Get the number of nodes in the inner list.
        /// </summary>
        public int Count
        {            
            get { return count; }
        }

        // Used as an optimisation to pre-block out the inner list.
        private static int searchLimit = 2250;

        /// <summary>
        /// Get the searchlimit.
        /// </summary>
        public static int SearchLimit
        {
            get { return searchLimit; }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public PathFinderRoute()
        {
            // Every slot is filled up front so a search does not allocate nodes per route. Add has
            // no check of its own, so the search must stop before count reaches SearchLimit.
            innerList = new PathFinderNode[searchLimit];
            for (int i = 0; i < searchLimit; ++i)
            {
                innerList[i] = new PathFinderNode();
            }
            count = 0;
        }
        
        /// <summary>
        /// Empty the inner list.
        /// </summary>
        public void Clear()
        {
            // Only the count is reset; old nodes stay in the array until later Add calls overwrite
            // them.
            count = 0;
        }
        
        /// <summary>
        /// Add a node to the inner list.
        /// </summary>
        /// <param name="node">Node to add.</param>
        public void Add(PathFinderNode node)
        {
            innerList[count] = node;
            count++;
        }
        
        /// <summary>
        /// Remove a node from the inner list.
        /// </summary>
        /// <param name="index">Index of node to remove.</param>
        public void RemoveAt(int index)
        {
            // Later entries shift down one place, so removal costs O(count). index must be below
            // count, or count drops without any node being removed.
            int newIndex = index + 1;
            int oldIndex = index;
            while (newIndex < count)
            {
                innerList[oldIndex] = innerList[newIndex];
                ++newIndex;
                ++oldIndex;
            }
            --count;
        }
    
        /// <summary>
        /// Indexer.
        /// </summary>
        /// <param name="index">Index to retrieve node from.</param>
        /// <returns>Node found at index.</returns>
        public PathFinderNode this[int index]
        {
            // Only the array length is checked, not count, so slots past Count return stale or
            // blank nodes.
            get { return innerList[index]; }
            set { innerList[index] = value; }
        }
    }

    /// <summary>
    /// This is the A* implementation.
    /// </summary>
    public class PathFinder
    {
        // Open nodes.
        private PriorityQueueB<PathFinderNode> mOpen = new PriorityQueueB<PathFinderNode>(new ComparePFNode());
        
        // Closed nodes.
        private PathFinderRoute mClose = new PathFinderRoute();

        /// <summary>
        /// Grids can be copied on a write basis - this is the max number of copies (including the initial grid) that can
        /// exist before all available are accounted for.
        /// </summary>
        private static byte maxWorkingGrids = 40;
        /// <summary>
        /// Get the value used in the grid for a square that is not on the board.
        /// </summary>
        public static byte NoBoard { get { return noBoard; } }
        /// <summary>
        /// The square values are ordered Clear &lt; PlayerBlocked &lt; TempBlocked &lt;
        /// PermaBlocked &lt; NoBoard, and the search compares them with &lt; and &gt;. For example,
        /// "&gt;= permaBlocked" also matches NoBoard, so keep this ordering when changing any
        /// value.
        /// </summary>
        private static byte noBoard = 5;
        /// <summary>
        /// Get the value used in the grid for a permanenetly blocked square.
        /// </summary>
        public static byte PermaBlocked { get { return permaBlocked; } }
        private static byte permaBlocked = 3;
        /// <summary>
        /// Get the value used in the grid for a temporarily blocked square.
        /// </summary>
        public static byte TempBlocked { get { return tempBlocked; } }
        private static byte tempBlocked = 2;
        /// <summary>
        /// Get the value used in the grid for a player-blocked square.
        /// </summary>
        public static byte PlayerBlocked { get { return playerBlocked; } }
        private static byte playerBlocked = 1;
        /// <summary>
        /// Get the value used in the grid for a clear square.
        /// </summary>
        public static byte Clear { get { return clear; } }
        private static byte clear = 0;

        /// <summary>
        /// The grid the current expansion reads. The estimate methods read it too, so it is null
        /// until FindPath first assigns it.
        /// </summary>
        byte[,] workGrid;

        /// <summary>
        /// Copies of the working grid (max specified by maxWorkingGrids constant) for write access.
        /// </summary>
        byte[][,] mWorkingGrids;
        
        // List of indices to remove from closed nodes.
        private ushort[] removals = new ushort[PathFinderRoute.SearchLimit];

        // Set when the search has been asked to stop.
        private bool mStop;
        // Indicates if we've been stopped or not.
        private bool mStopped = true;
        
        // The time the search was completed.
        private double mCompletedTime;
        
        // The direction of the last move, used to work out lane changes.
        private int mHoriz;
        private int mVert;

        /// <summary>
        /// Used to keep track of the limit of nodes we are allowed to insert into the list.
        /// This can allow you to make a pathfinder that doesn't encapsulate the whole search space.
        /// Useful if you need to keep memory usage down, you want to put a cap on the time it takes to find a path,
        /// or if you don't want to find a complete path.
        /// </summary>
        private int mSearchLimit = PathFinderRoute.SearchLimit;

        // The four possible directions.
        private sbyte[,] direction = new sbyte[,] { { 0, -1 }, { 1, 0 }, { 0, 1 }, { -1, 0 } };

        private int gridX;
        private int gridY;

        /// <summary>
        /// Get an indexed item from the walkability grid.
        /// Assignment will permanently block a square across all copies of the grid.
        /// </summary>
        /// <param name="x">X coordinate.</param>
        /// <param name="y">Y coordinate.</param>
        /// <returns>Value of the square.</returns>
        public byte this[int x, int y] 
        { 
            // Grid 0 is the array passed to the constructor itself, so changes the caller makes
            // through that array are seen here and by the search.
            get { return mWorkingGrids[0][x, y]; }
            set
            {
                // Write the value to every working grid.
                for (int i = 0; i < maxWorkingGrids; ++i)
                {
                    // Writing every copy keeps grids 1 and above equal to grid 0 outside a search.
                    // FindPath relies on this when it takes a fresh grid without copying.
                    mWorkingGrids[i][x, y] = value;
                }
            }
        }

        /// <summary>
        /// Constructor taking the walkability grid.
        /// </summary>
        /// <param name="grid">The walkability grid.</param>
        public PathFinder(byte[,] grid)
        {
            if (grid == null)
                throw new Exception("Grid cannot be null");

            // GetUpperBound plus one gives the length of each dimension; the first index is X and
            // the second is Y.
            gridX = grid.GetUpperBound(0) + 1;
            gridY = grid.GetUpperBound(1) + 1;
            mWorkingGrids = new byte[maxWorkingGrids][,];
            // Grid 0 is not copied; it stays the caller's array and the search never writes to it.
            mWorkingGrids[0] = grid;
            for (int i = 1; i < maxWorkingGrids; ++i)
            {
                mWorkingGrids[i] = new byte[gridX, gridY];
            }
            // Fills grids 1 to 39 from grid 0, which sets up the rule that every unused working
            // grid matches grid 0.
            ResetWorkingGrids(maxWorkingGrids);
        }

        /// <summary>
        /// Check if this path finder is still running.
        /// </summary>
        public bool Stopped 
        { 
            // "Stopped == True" does mean completed path finding.
            // "Stopped == False" doesnt not implies it still running, as it may in the starting state, which is not.
            get { return mStopped; } 
        }
        
        /// <summary>
        /// Check this pathfinder's last completed time.
        /// </summary>
        public double CompletedTime
        {
            get { return mCompletedTime; }
            set { mCompletedTime = value; }
        }
    
        /// <summary>
        /// Flag the path finding algorithm to stop.
        /// The flag will be checked during intensive looping when the algo is running.
        /// </summary>
        public void FindPathStop()
        {
            mStop = true;
        }

        /// <summary>
        /// Find the route from one point to another.
        /// </summary>
        /// <param name="start">Starting point.</param>
        /// <param name="end">Finishing point.</param>
        /// <param name="cheat">True to move a single square at a time instead of sliding.</param>
        /// <param name="actionsRemaining">Number of actions the player has remaining.</param>
        /// <returns></returns>
        public PathFinderRoute FindPath(bPoint start, bPoint end, bool cheat, int actionsRemaining)
        {
            // Reset the flags.
            PathFinderNode tmpNode = new PathFinderNode();
            PathFinderNode mTile = new PathFinderNode();
            PathFinderNode tmpNode2;
            bool found = false;
            mStop = false;
            mStopped = false;
 
            // Reset our open and closed lists.
            mOpen.Clear();
            mClose.Clear();

            // Set up the starting point in the open list.
            tmpNode.G = 0;
            // The start node gets H = 1, so F = 1. Its PX/PY point at itself, which ends the path
            // trace-back and makes the first move's last direction (0, 0).
            tmpNode.H = 1;
            tmpNode.F = tmpNode.G + tmpNode.H;
            tmpNode.X = start.X;
            tmpNode.Y = start.Y;
            tmpNode.PX = tmpNode.X;
            tmpNode.PY = tmpNode.Y;

            // Set up the starting depth.
            if (cheat)
            {
                // Cheat mode counts the start as one action already taken. depth is compared with
                // actionsRemaining to decide when temporary blockers stop counting.
                tmpNode.depth = 1;
            }
            else
            {
                tmpNode.depth = 0;
            }
            tmpNode.blocked = true;
            tmpNode.grid = 0;

            // We'll be using working grids 1 and above, as 0 is permanent.
            byte maxGrid = 1;

            mOpen.Push(tmpNode);

            // Keep going while there's nodes in our open list.
            while (mOpen.Count > 0 && !mStop)
            {
                tmpNode = mOpen.Pop();

                // Have we found the destination?
                if (tmpNode.X == end.X && tmpNode.Y == end.Y)
                {
                    // Add it to the close list.
                    mClose.Add(tmpNode);
                    found = true;
                    break;
                }
 
                // If we've run out of close node space (keeping the last for the destination), then this path is too big to find.
                if (mClose.Count >= mSearchLimit - 1)
                {
                    BlockSlider.TraceInformation("Need bigger close list.");
                    mStopped = true;
                    ResetWorkingGrids(maxGrid);
                    return null;
                }

                // If we've run out of open node space, then this path is too big to find.
                if (mOpen.Count >= PriorityQueueB<PathFinderNode>.MaxQueueSize)
                {
                    BlockSlider.TraceInformation("Need bigger open list.");
                    mStopped = true;
                    ResetWorkingGrids(maxGrid);
                    return null;
                }

                // Are we allowed to pass through temporary blockers?
                bool ignoreTemps = tmpNode.depth > actionsRemaining;
                
                // Remember the direction of the last move.
                if (cheat)
                {
                    // The last move runs from the parent to this node; for the start node both
                    // values are 0.
                    mHoriz = tmpNode.X - tmpNode.PX;
                    mVert = tmpNode.Y - tmpNode.PY;
                }

                // Loop through the four directions.
                for (int i = 0; i < 4; ++i)
                {
                    // Get the current grid.
                    workGrid = mWorkingGrids[tmpNode.grid];
                    if (cheat)
                    {
                        // In this case, we're just moving a single square in a direction - so work out the target.
                        mTile.X = (sbyte)(tmpNode.X + this.direction[i, 0]);
                        mTile.Y = (sbyte)(tmpNode.Y + this.direction[i, 1]);
                        // Can we even hold those values?
                        if (mTile.X < 0 || mTile.X >= gridX || mTile.Y < 0 || mTile.Y >= gridY || 
                            (workGrid[mTile.X, mTile.Y] >= permaBlocked && (mTile.X != end.X || mTile.Y != end.Y)) ||
                            (!ignoreTemps && workGrid[mTile.X, mTile.Y] >= tempBlocked && (mTile.X != end.X || mTile.Y != end.Y)))
                        {
                            // If not, we can't move that way.
                            continue;
                        }
                        // If we can handle those values, but there is a player in the way, put it back.
                        if (!ignoreTemps && workGrid[mTile.X, mTile.Y] == playerBlocked)
                        {
                            mTile.X = tmpNode.X;
                            mTile.Y = tmpNode.Y;
                        }
                    }
                    else
                    {
                        // If we're not cheating, slide in the supplied direction.
                        mTile.X = tmpNode.X;
                        mTile.Y = tmpNode.Y;
                        // The slide stops on the first square that is off the board or not clear;
                        // player and temp squares pass when ignoreTemps is set. Reaching a
                        // permanently blocked destination also ends the slide, on that square.
                        do
                        {
                            mTile.X = (sbyte)(mTile.X + this.direction[i, 0]);
                            mTile.Y = (sbyte)(mTile.Y + this.direction[i, 1]);
                            if (mTile.X < 0 || mTile.X >= gridX || mTile.Y < 0 || mTile.Y >= gridY || 
                                (workGrid[mTile.X, mTile.Y] != clear && (!ignoreTemps || workGrid[mTile.X, mTile.Y] > tempBlocked)))
                            {
                                break;
                            }
                        } while (mTile.X != end.X || mTile.Y != end.Y || workGrid[end.X, end.Y] != permaBlocked);

                        // Make sure we're not heading somewhere we shouldn't!
                        if (mTile.X < 0 || mTile.X >= gridX || mTile.Y < 0 || mTile.Y >= gridY || workGrid[mTile.X, mTile.Y] == noBoard)
                        {
                            continue;
                        }

                        // Step back from the blocker onto the last free square. Only a permanently
                        // blocked destination keeps the slide on the blocker itself.
                        if (mTile.X != end.X || mTile.Y != end.Y || workGrid[end.X, end.Y] != permaBlocked)
                        {
                            mTile.X -= this.direction[i, 0];
                            mTile.Y -= this.direction[i, 1];
                        }
                    }

                    // Check that moving one more square in the supplied direction doesn't take us off the board.
                    bPoint newTile = bPoint.Zero;
                    // newTile is the square just past the stop point in the move direction.
                    newTile.X = (sbyte)(mTile.X + this.direction[i, 0]);
                    newTile.Y = (sbyte)(mTile.Y + this.direction[i, 1]);
                    // A move is kept only when that square is on the board.
                    if (newTile.X >= 0 && newTile.Y >= 0 && newTile.X < gridX && newTile.Y < gridY && workGrid[newTile.X, newTile.Y] != noBoard)
                    {
                        // It doesn't - so we can carry on.
                        // Add a base distance for a single square move.
                        int newG = tmpNode.G + 2;
                        mTile.depth = tmpNode.depth;

                        if (cheat)
                        {
                            // If its our destimation, it counts as blocked.  Otherwise block it if its permanent, or with a temp block
                            // if there's suffiecient actions remaining that we can't bypass it.
                            if (mTile.X == end.X && mTile.Y == end.Y || 
                                (workGrid[newTile.X, newTile.Y] > tempBlocked || (!ignoreTemps && workGrid[newTile.X, newTile.Y] > clear)))
                            {
                                mTile.blocked = true;
                            }
                            else
                            {
                                mTile.blocked = false;
                            }

                            // Wrong lane to move onto?
                            bool badLane = false;
                            int dirX = mTile.X - tmpNode.X;
                            int dirY = mTile.Y - tmpNode.Y;
                            // A lane is bad when this move has a component the last move lacked,
                            // or points the other way on an axis. For example, last move (1, 0)
                            // and this move (0, 1): dirY is 1 while mVert is 0, so the lane is
                            // bad.
                            badLane = !((dirX == 0 || mHoriz != 0) &&
                                (dirY == 0 || mVert != 0) &&
                                    (dirX <= 0 || mHoriz >= 0) &&
                                        (dirX >= 0 || mHoriz <= 0) &&
                                            (dirY <= 0 || mVert >= 0) &&
                                                (dirY >= 0 || mVert <= 0));
                            // If its a bad lane, then we can do it, but only at the expense of another depth counter.
                            if (badLane && mClose.Count > 0)
                            {
                                // The first move from the start never pays this, as nothing is
                                // closed yet. The extra 5 applies only when the parent was not
                                // blocked.
                                mTile.depth = (sbyte)(mTile.depth + 1);
                                if (!tmpNode.blocked)
                                {
                                    newG += 5;
                                }
                            }
                        }
                        // If we aren't cheating, it'll always cost an extra depth and a temp block.
                        else
                        {
                            // Every slide counts as one action and is always treated as blocked.
                            mTile.blocked = true;
                            mTile.depth = (sbyte)(mTile.depth + 1);
                        }
                        
                        // Copy the current grid status as a basis for the new node.
                        mTile.grid = tmpNode.grid;
                        
                        // If we're blocked, but we still have grids available, then we need to work out the new grid.
                        if (mTile.blocked && maxGrid < maxWorkingGrids && !ignoreTemps)
                        {
                            // Pushes are modelled only when the node is blocked, temps still count
                            // and a fresh grid remains. Once all 40 grids are used, pushes are no
                            // longer modelled.
                            bPoint pushedToTile = newTile;
                            pushedToTile.X = (sbyte)(pushedToTile.X + this.direction[i, 0]);
                            pushedToTile.Y = (sbyte)(pushedToTile.Y + this.direction[i, 1]);
                            // If the pushed player is on a free tile, and we're going to push the player, then we need to 
                            // work that out.
                            if (workGrid[newTile.X, newTile.Y] == playerBlocked && pushedToTile.X >= 0 && pushedToTile.Y >= 0 &&
                                pushedToTile.X < gridX && pushedToTile.Y < gridY && workGrid[pushedToTile.X, pushedToTile.Y] == clear)
                            {
                                // If we stopped on our first move, because we're trying to push a player away, then work out
                                // the correct location we've managed to stop the player at.
                                if (mTile.X == tmpNode.X && mTile.Y == tmpNode.Y)
                                {
                                    // The node did not advance because a player sat next to it, so
                                    // it moves onto the player's square. In cheat mode without a
                                    // lane change this costs 2 + 2 + 2 = 6 G and one extra depth.
                                    mTile.X = newTile.X;
                                    mTile.Y = newTile.Y;
                                    if (mTile.depth == tmpNode.depth)
                                    {
                                        mTile.depth = (sbyte)(mTile.depth + 1);
                                        newG += 2;
                                    }

                                    // Add more check weighting for these manoeuvres.
                                    newG += 2;
                                }

                                // If we're not on the original board, copy the parent node grid format.
                                if (tmpNode.grid > 0)
                                {
                                    // Skipped for grid 0, because the grid at maxGrid already
                                    // matches grid 0 under the reset rule.
                                    CopyWorkingGrid(tmpNode.grid, maxGrid);
                                }

                                // Get a grid for us to work on, and update it.
                                mWorkingGrids[maxGrid][newTile.X, newTile.Y] = clear;
                                mWorkingGrids[maxGrid][pushedToTile.X, pushedToTile.Y] = playerBlocked;
                                mTile.grid = maxGrid;
                                // Switched so the clear test and the estimates below read the
                                // pushed layout.
                                workGrid = mWorkingGrids[maxGrid];
                                maxGrid++;

                                if (maxGrid >= maxWorkingGrids)
                                {
                                    // If we've run out of space, its still not the end of the world - we just can't use temporary boards
                                    // anymore.
                                    BlockSlider.TraceInformation("Need more working grids");
                                }
                            }
                        }

                        // If we haven't been blocked (in the grid specified by mTile.grid), then..
                        if (workGrid[mTile.X, mTile.Y] == clear || (ignoreTemps && workGrid[mTile.X, mTile.Y] <= tempBlocked) || 
                            (mTile.X == end.X && mTile.Y == end.Y && workGrid[end.X, end.Y] == permaBlocked))
                        {
                            //if not same grid/location
                            if (mTile.grid != tmpNode.grid || mTile.X != tmpNode.X || mTile.Y != tmpNode.Y)
                            {
                                int index = -1;

                                // If that node already exists in the open list, get it.
                                for (int j = 0; j < mOpen.Count; ++j)
                                {
                                    // Open and closed entries are matched by X and Y only; the
                                    // grid index is not compared, so one square under two pushed
                                    // layouts counts as one node.
                                    if (mOpen[j].X == mTile.X && mOpen[j].Y == mTile.Y)
                                    {
                                        index = j;
                                        break;
                                    }
                                }

                                // If it's not in the open list, or its weight is higher than the new node..
                                if (index == -1 || mOpen[index].G > newG)
                                {
                                    int index2 = -1;

                                    // .. and it's not in the close list.
                                    for (int j = 0; j < mClose.Count; ++j)
                                    {
                                        if (mClose[j].X == mTile.X && mClose[j].Y == mTile.Y)
                                        {
                                            index2 = j;
                                            break;
                                        }
                                    }

                                    // If it's not in the close list, or its weight is higher than the new node..
                                    if (index2 == -1 || mClose[index2].G > newG)
                                    {
                                        // The heuristic counts obstacle runs along both L-shaped
                                        // routes to the end, keeps the smaller, multiplies it by 4
                                        // and adds the Manhattan distance. For example, from (2,
                                        // 5) to (6, 5) along a clear row, H = 0 * 4 + 4 = 4.
                                        int estH;
                                        int estV;

                                        // Estimate better as a vector, north/east then west/south.
                                        estV = HorizontalEstimate(Math.Min(mTile.X, end.X), Math.Max(mTile.X, end.X), mTile.Y);
                                        estV += VerticalEstimate(Math.Min(mTile.Y, end.Y), Math.Max(mTile.Y, end.Y), end.X);

                                        // Estimate better as a vector, west/south then north/east
                                        estH = VerticalEstimate(Math.Min(mTile.Y, end.Y), Math.Max(mTile.Y, end.Y), mTile.X);
                                        estH += HorizontalEstimate(Math.Min(mTile.X, end.X), Math.Max(mTile.X, end.X), end.Y);

                                        // Work out which is sufficient.
                                        mTile.H = Math.Min(estV, estH)  * 4;

                                        // Add the fastest estimation to the distance estimations' weight.
                                        mTile.H = mTile.H + (Math.Abs(mTile.X - end.X) + Math.Abs(mTile.Y - end.Y));

                                        // Parents are kept as coordinates only; the trace-back
                                        // below matches on them.
                                        mTile.PX = tmpNode.X;
                                        mTile.PY = tmpNode.Y;
                                        mTile.G = newG;
                                        mTile.F = mTile.G + mTile.H;

                                        // Add it to the open list.
                                        mOpen.Push(mTile);
                                    }
                                }
                            }
                        }
                    }
                }

                // Add the current node to the close list.
                mClose.Add(tmpNode);
            }

            // If we found a path, then...
            if (found)
            {
                // Remove everything from the list that isn't on the path to the destination.
                tmpNode2 = mClose[mClose.Count - 1];
                // Walking down from the destination, a node stays only if it is the parent of the
                // last kept node. Going downward means RemoveAt shifts only entries already
                // visited.
                for (int i = mClose.Count - 1; i >= 0; i--)
                {
                    if ((tmpNode2.PX == mClose[i].X && tmpNode2.PY == mClose[i].Y) || i == mClose.Count - 1)
                    {
                        tmpNode2 = mClose[i];
                    }
                    else
                    {
                        mClose.RemoveAt(i);
                    }
                }

                // Remove unnecessary horse steps.
                if (cheat && mClose.Count > 2)
                {
                    // In cheat mode, the middle nodes of a straight run are dropped so the route
                    // keeps only turns. A run means the same X, or the same Y, on the same grid as
                    // both neighbours. The first and last nodes are never candidates.
                    tmpNode2 = mClose[mClose.Count - 1];
                    // Count of how many nodes we want to remove.
                    int removalCount = 0;
                    for (int i = mClose.Count - 2; i >= 1; --i)
                    {
                        if (tmpNode2.X == mClose[i].X && tmpNode2.X == mClose[i - 1].X && 
                            tmpNode2.grid == mClose[i].grid && tmpNode2.grid == mClose[i - 1].grid)
                        {
                            // remove x where x isn't changing.
                            while (i >= 1 && tmpNode2.X == mClose[i].X && tmpNode2.X == mClose[i - 1].X && 
                                tmpNode2.grid == mClose[i].grid && tmpNode2.grid == mClose[i - 1].grid)
                            {
                                // Indices are recorded in falling order, so removing them in that
                                // order never shifts an index still waiting.
                                removals[removalCount] = (ushort)i;
                                ++removalCount;
                                --i;
                            }
                        }
                        else if (tmpNode2.Y == mClose[i].Y && tmpNode2.Y == mClose[i - 1].Y && 
                            tmpNode2.grid == mClose[i].grid && tmpNode2.grid == mClose[i - 1].grid)
                        {
                            // remove y where y isn't changing.
                            while (i >= 1 && tmpNode2.Y == mClose[i].Y && tmpNode2.Y == mClose[i - 1].Y && 
                                tmpNode2.grid == mClose[i].grid && tmpNode2.grid == mClose[i - 1].grid)
                            {
                                removals[removalCount] = (ushort)i;
                                ++removalCount;
                                --i;
                            }
                        }
                        // The comparison resumes from the node that ended the run.
                        tmpNode2 = mClose[i];
                    }

                    for (int i = 0; i < removalCount; ++i)
                    {
                        mClose.RemoveAt(removals[i]);
                    }
                }

                // Mark us as stopped.
                mStopped = true;
                // Restoring the grids used here keeps every unused grid equal to grid 0 for the
                // next search.
                ResetWorkingGrids(maxGrid);

                // This returns the shared close list. The next FindPath clears and refills it, so
                // the caller must finish with the route first.
                return mClose;
            }
            else
            {
                // Mark us as stopped.
                mStopped = true;
                ResetWorkingGrids(maxGrid);

                // No route: either the open list emptied or FindPathStop was called.
                return null;
            }
        }

        /// <summary>
        /// Copy the contents of one working grid to another.
        /// </summary>
        /// <param name="fromGridIndex">The working grid to copy from.</param>
        /// <param name="toGridIndex">The working grid to write to.</param>
        private void CopyWorkingGrid(byte fromGridIndex, byte toGridIndex)
        {
            // Index 0 is the caller's grid and is never written.
            if (toGridIndex <= 0)
            {
                return;
            }
            byte[,] sourceGrid = mWorkingGrids[fromGridIndex];
            byte[,] targetGrid = mWorkingGrids[toGridIndex];
            for (int i = 0; i < gridY; ++i)
            {
                for (int j = 0; j < gridX; ++j)
                {
                    targetGrid[j, i] = sourceGrid[j, i];
                }
            }
        }

        /// <summary>
        /// Restore the used working grids to the contents of the permanent grid.
        /// </summary>
        /// <param name="endGrid">One past the last working grid to restore.</param>
        private void ResetWorkingGrids(int endGrid)
        {
            // Starts at 1 so grid 0 is left alone; endGrid is exclusive.
            for (byte i = 1; i < endGrid; ++i)
            {
                CopyWorkingGrid(0, i);
            }
        }

        /// <summary>
        /// Estimate the distance of a path horizontally.
        /// </summary>
        /// <param name="lowX">Lower X coord.</param>
        /// <param name="highX">Upper X coord.</param>
        /// <param name="y">Y coord.</param>
        /// <returns>Estimated distance.</returns>
        public int HorizontalEstimate(int lowX, int highX, int y)
        {
            int res = 0;
            int tType = clear;
            // Counts runs of blocked squares on row y from lowX to highX inclusive. The first run
            // counts any non-clear square; later runs count only squares above TempBlocked. For
            // example, 0,1,1,0,3,0,2 gives 2: the 1s start a run, the 3 starts another, and the 2
            // no longer counts.
            for (int x = lowX; x <= highX; ++x)
            {
                if (workGrid[x, y] > tType)
                {
                    ++res;
                    while (x <= highX && workGrid[x, y] > tType)
                    {
                        ++x;
                    }
                    tType = tempBlocked;
                }
            }
            return res;
        }

        /// <summary>
        /// Estimate the distance of a path vertically.
        /// </summary>
        /// <param name="lowY">Lower Y coord.</param>
        /// <param name="highY">Upper Y coord.</param>
        /// <param name="x">X coord.</param>
        /// <returns>Estimated distance</returns>
        public int VerticalEstimate(int lowY, int highY, int x)
        {
            int res = 0;
            int tType = clear;
            for (int y = lowY; y <= highY; ++y)
            {
                // Same rule as HorizontalEstimate, applied along column x.
                if (workGrid[x, y] > tType)
                {
                    ++res;
                    while (y <= highY && workGrid[x, y] > tType)
                    {
                        ++y;
                    }
                    tType = tempBlocked;
                }
            }
            return res;
        }

        /// <summary>
        /// Comparer for the priority queue.
        /// </summary>
        internal class ComparePFNode : IComparer<PathFinderNode>
        {
            /// <summary>
            /// Nodes are ordered by F alone. Ties compare equal, so their order is left to the
            /// queue.
            /// </summary>
            public int Compare(PathFinderNode x, PathFinderNode y)
            {
                // Compare the decision values.
                if (x.F > y.F)
                {
                    return 1;
                }
                else if (x.F < y.F)
                {
                    return -1;
                }
                return 0;
            }
        }
    }
}
