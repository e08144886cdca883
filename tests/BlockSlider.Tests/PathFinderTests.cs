using BlockSlider.Algorithms;
using Xunit;

namespace BlockSlider.Tests
{
    /// <summary>
    /// Every test here uses the board built by Board(), except the edge test and the corridor test,
    /// which build their own grids.
    /// </summary>
    public class PathFinderTests
    {
        /// <summary>A 7x7 board: a wall of solids round an open 5x5 ice floor, and one solid at (3,2).</summary>
        static PathFinder Board()
        {
            byte[,] grid = new byte[7, 7];
            for (int x = 0; x < 7; x++)
                for (int y = 0; y < 7; y++)
                    if (x == 0 || y == 0 || x == 6 || y == 6) grid[x, y] = PathFinder.PermaBlocked;
            // This is the only inner solid; it is what lets a slide up column 3 stop at (3,3).
            grid[3, 2] = PathFinder.PermaBlocked;
            return new PathFinder(grid);
        }

        [Fact]
        public void FindsTheShortestSlideRoute()
        {
            // from (1,1): slide right stops at (5,1) against the wall, then down to the corner (5,5)
            PathFinderRoute route = Board().FindPath(new bPoint(1, 1), new bPoint(5, 5), false, 5);
            Assert.NotNull(route);
            Assert.Equal(3, route.Count);
            // The route lists the start and every stop, so two slides give three points.
            Assert.Equal(new int[] { 1, 1, 5, 1, 5, 5 }, new int[] { route[0].X, route[0].Y, route[1].X, route[1].Y, route[2].X, route[2].Y });
            // (3,3) stops a slide coming up from below, against the solid at (3,2)
            Assert.NotNull(Board().FindPath(new bPoint(3, 5), new bPoint(3, 3), false, 5));
        }

        [Fact]
        public void ReportsNoRouteWhereNoSlideCanStop()
        {
            // (2,4) has nothing beside it to stop a sliding crate
            Assert.Null(Board().FindPath(new bPoint(1, 1), new bPoint(2, 4), false, 5));
        }

        [Fact]
        public void AnOpponentAtTheGridsEdgeStopsASlideWithoutASearchFault()
        {
            // no wall round this board: the opponent at (4,2) sits on the grid's last column
            byte[,] grid = new byte[5, 5];
            // No other cell is set. The slide right from (0,2) stops at (3,2), next to the
            // opponent on index 4, the grid's last column.
            grid[4, 2] = PathFinder.PlayerBlocked;
            PathFinderRoute route = new PathFinder(grid).FindPath(new bPoint(0, 2), new bPoint(3, 2), false, 5);
            Assert.NotNull(route);
            // The start and its one stop.
            Assert.Equal(2, route.Count);
        }

        [Fact]
        public void AStepRouteThatFillsTheSearchLimitIsTooBigNotAFault()
        {
            // a one-square-wide corridor winding down a 101-wide board: the destination is its (limit + 1)th square
            byte[,] grid = new byte[101, 60];
            for (int x = 0; x < 101; x++)
                for (int y = 0; y < 60; y++) grid[x, y] = PathFinder.PermaBlocked;
            bPoint end = new bPoint(1, 1);
            // n counts the corridor squares, (1,1) included, so SearchLimit + 1 are opened. y
            // rises by 2 because each pass opens a row and then the step down from it.
            for (int n = 0, y = 1; n <= PathFinderRoute.SearchLimit; y += 2)
                for (int i = 0; i < 100 && n <= PathFinderRoute.SearchLimit; i++, n++)
                {
                    // along the row, then one square down at its end
                    end = i < 99 ? new bPoint(y % 4 == 1 ? 1 + i : 99 - i, y) : new bPoint(y % 4 == 1 ? 99 : 1, y + 1);
                    grid[end.X, end.Y] = PathFinder.Clear;
                }
            // The route would run past the search limit, so the expected answer is no route, not
            // an exception.
            Assert.Null(new PathFinder(grid).FindPath(new bPoint(1, 1), end, true, 5));
        }
    }
}
