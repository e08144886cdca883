using System;
using System.IO;
using BlockSlider.Blocks;
using Microsoft.Xna.Framework;
using Xunit;
using PlayerColour = BlockSlider.BlockSlider.PlayerColour;

namespace BlockSlider.Tests
{
    [Collection("Game")]
    public class LevelTests
    {
        readonly GameFixture game;
        public LevelTests(GameFixture game) { this.game = game; }

        GameBoard Load(string level)
        {
            return game.Do(() =>
            {
                GameBoard board = new GameBoard();
                board.LoadBoard(level, "default_rigs/day_rig", "default_rigs/day_environment", game.FrontEnd.Content);
                return board;
            });
        }

        [Fact]
        public void LoadBoardPlacesStartAndHomeBlocksWhereTheFileSaysAndEveryLevelLoads()
        {
            GameBoard board = Load("2p1");
            Assert.Equal(new[] { 11, 11 }, new[] { board.Width, board.Height });
            // line 1 "X1...X...XX": Blue's start at x 1; line 7 "X.A.......X": Blue's home at x 2
            Assert.Equal(new Vector2(1, 1), board.GetPlayerStartPosition(PlayerColour.Blue));
            Assert.Equal(new Vector2(2, 7), board.GetPlayerHomePosition(PlayerColour.Blue));
            Assert.Equal(new Vector2(9, 9), board.GetPlayerStartPosition(PlayerColour.Red));
            Assert.IsType<StartBlock>(game.Do(() => board.GetBlock(new Vector2(9, 9))));
            Assert.IsType<HomeBlock>(game.Do(() => board.GetBlock(new Vector2(8, 3))));
            Assert.False(game.Do(() => board.IsClear(new Vector2(5, 1))));
            Assert.True(game.Do(() => board.IsClear(new Vector2(2, 1))));
            foreach (var levels in new[] { FrontEnd.ChooseLevelScreen.twoPlayerLevels, FrontEnd.ChooseLevelScreen.threePlayerLevels, FrontEnd.ChooseLevelScreen.fourPlayerLevels })
                foreach (var level in levels)
                    Assert.True(Load(level.filename).Width > 0, level.filename);
        }

        [Fact]
        public void LoadBoardRefusesALineOfADifferentLength()
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "Content", "Levels", "uneven");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "uneven.txt"), "XXXX\nX1AX\nX2BXX\nXXXX\n");
            try
            {
                Exception e = Assert.ThrowsAny<Exception>(() => Load("uneven"));
                Assert.Contains("The length of line 3 is different from all preceding lines.", e.InnerException.Message);
            }
            finally { Directory.Delete(folder, true); }
        }
    }
}
