using System;
using System.Collections.Generic;
using System.IO;

namespace BlockSlider.Helpers
{
    /// <summary>
    /// Builds a board from square tiles. The tile list file holds tiles of GameBoard.LoadTile characters,
    /// all the same size, separated by empty lines.
    /// </summary>
    class TileHelper
    {
        /// <summary>
        /// Tiles are kept in file order until ShuffleTiles reorders them; each tile is stored as
        /// its rows of text.
        /// </summary>
        private List<string[]> tiles = new List<string[]>();

        public TileHelper(string tileListFilename)
        {
            List<string> rows = new List<string>();
            foreach (string line in File.ReadAllLines(tileListFilename))
            {
                // An empty line ends a tile. Several empty lines in a row add no empty tiles
                // because of the count check below.
                if (line.Length == 0)
                {
                    if (rows.Count > 0)
                    {
                        tiles.Add(rows.ToArray());
                    }
                    rows.Clear();
                }
                else
                {
                    rows.Add(line);
                }
            }
            // The last tile needs no trailing empty line.
            if (rows.Count > 0)
            {
                tiles.Add(rows.ToArray());
            }
        }

        /// <summary>
        /// Shuffles the order of the tiles; the same seed gives the same order.
        /// </summary>
        public void ShuffleTiles(int seed)
        {
            Random random = new Random(seed);
            // Each slot i swaps with a random slot in [0, i], so every order is equally likely.
            // Zero or one tile is left as it is.
            for (int i = tiles.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                string[] temp = tiles[i];
                tiles[i] = tiles[j];
                tiles[j] = temp;
            }
        }

        /// <summary>
        /// Lays the tiles out in order, row by row, in the smallest square grid that holds them all.
        /// Places left without a tile are holes (' ').
        /// </summary>
        /// <returns>The board's characters, indexed [x,y].</returns>
        public char[,] ConvertToBlocks()
        {
            // Tiles are taken as square: the first tile's row count is used for both width and
            // height. An empty tile list throws here.
            int size = tiles[0].Length;
            // For example, 5 tiles give ceil(sqrt(5)) = 3, which is a 3x3 grid with 4 hole places.
            int tilesPerSide = (int)Math.Ceiling(Math.Sqrt(tiles.Count));
            char[,] blocks = new char[tilesPerSide * size, tilesPerSide * size];
            for (int x = 0; x < blocks.GetLength(0); x++)
            {
                for (int y = 0; y < blocks.GetLength(1); y++)
                {
                    // Row-major tile index. With size 4 and 3 tiles per side, x=5, y=9 gives 2*3 +
                    // 1 = tile 7.
                    int tile = (y / size) * tilesPerSide + x / size;
                    // A tile's rows are indexed by y and its characters by x, so each tile row
                    // lies along x.
                    blocks[x, y] = tile < tiles.Count ? tiles[tile][y % size][x % size] : ' ';
                }
            }
            return blocks;
        }
    }
}
