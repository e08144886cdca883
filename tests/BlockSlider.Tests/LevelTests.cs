/*
 * Loads real levels through the running game and checks the boards they build. Each board is
 * created and loaded on the game thread through GameFixture.Do, with the day rig and environment
 * and the front end's content manager. One test draws two highlighted blocks into a fresh
 * RenderManager and reads its private list back by reflection. Another writes a malformed level
 * file into the content folder and deletes it again whatever the outcome.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BlockSlider.Blocks;
using Microsoft.Xna.Framework;
using SynapseGaming.LightingSystem.Effects.Forward;
using SynapseGaming.LightingSystem.Rendering.Forward;
using Xunit;
using PlayerColour = BlockSlider.BlockSlider.PlayerColour;

namespace BlockSlider.Tests
{
    [Collection("Game")]
    public class LevelTests
    {
        readonly GameFixture game;
        public LevelTests(GameFixture game) { this.game = game; }

        /// <summary>
        /// Builds a new GameBoard for each call, so tests never share a board; the work runs
        /// between frames because loading goes through the game's content manager.
        /// </summary>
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
            // Level 2p1 is an 11 by 11 grid, Width and Height together.
            Assert.Equal(new[] { 11, 11 }, new[] { board.Width, board.Height });
            // line 1 "X1...X...XX": Blue's start at x 1; line 7 "X.A.......X": Blue's home at x 2
            Assert.Equal(new Vector2(1, 1), board.GetPlayerStartPosition(PlayerColour.Blue));
            Assert.Equal(new Vector2(2, 7), board.GetPlayerHomePosition(PlayerColour.Blue));
            // Red starts in the opposite corner, and that cell holds a StartBlock, as the next
            // check confirms.
            Assert.Equal(new Vector2(9, 9), board.GetPlayerStartPosition(PlayerColour.Red));
            Assert.IsType<StartBlock>(game.Do(() => board.GetBlock(new Vector2(9, 9))));
            Assert.IsType<HomeBlock>(game.Do(() => board.GetBlock(new Vector2(8, 3))));
            Assert.False(game.Do(() => board.IsClear(new Vector2(5, 1))));
            Assert.True(game.Do(() => board.IsClear(new Vector2(2, 1))));
            // Every level in the two-, three- and four-player lists must load to a nonzero width;
            // the filename is the failure message, so a broken level is named.
            foreach (var levels in new[] { FrontEnd.ChooseLevelScreen.twoPlayerLevels, FrontEnd.ChooseLevelScreen.threePlayerLevels, FrontEnd.ChooseLevelScreen.fourPlayerLevels })
                foreach (var level in levels)
                    Assert.True(Load(level.filename).Width > 0, level.filename);

            // a board loaded again keeps no start or home of a player the new level lacks
            board = Load("4p1");
            // The 4p1 board is reloaded in place with 2p1; reflection then reads the private
            // playerData, which must hold only the two players 2p1 has.
            game.Do(() => board.LoadBoard("2p1", "default_rigs/day_rig", "default_rigs/day_environment", game.FrontEnd.Content));
            Assert.Equal(2, ((IDictionary)GameFixture.Field(board, "playerData")).Count);
        }

        [Fact]
        public void GroundBlocksHighlightedInTheSameFrameRenderInTheirOwnColours()
        {
            // Both blocks are highlighted, drawn and cleared within one Do, so both draws happen
            // in the same frame. The manager's private objects list is read back and each entry's
            // LightingEffect emissive colour is taken. Distinct folds the parts of one block
            // together, so exactly blue then red must remain; a single effect shared between the
            // blocks would leave only red.
            GameBoard board = Load("2p1");
            Vector3[] colours = game.Do(() =>
            {
                RenderManager manager = new RenderManager((GraphicsDeviceManager)GameFixture.Field(game.Game, "graphics"));
                board.Highlight(new Vector2(2, 1), PlayerColour.Blue);
                board.Highlight(new Vector2(3, 1), PlayerColour.Red);
                board.GetBoardBlock(new Vector2(2, 1)).Draw(manager, new GameTime());
                board.GetBoardBlock(new Vector2(3, 1)).Draw(manager, new GameTime());
                board.ClearHighlight(new Vector2(2, 1));
                board.ClearHighlight(new Vector2(3, 1));
                return ((IEnumerable)GameFixture.Field(manager, "objects")).Cast<object>().Select(o => ((LightingEffect)GameFixture.Field(o, "Effect")).EmissiveColor).ToArray();
            });
            Assert.Equal(new[] { Color.Blue.ToVector3(), Color.Red.ToVector3() }, colours.Distinct());
        }

        [Fact]
        public void LoadBoardRefusesALineOfADifferentLength()
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "Content", "Levels", "uneven");
            Directory.CreateDirectory(folder);
            // The third line, "X2BXX", has five characters where the others have four.
            File.WriteAllText(Path.Combine(folder, "uneven.txt"), "XXXX\nX1AX\nX2BXX\nXXXX\n");
            try
            {
                // GameFixture rethrows a game-thread failure wrapped in a new exception, so the
                // loader's message is on InnerException.
                Exception e = Assert.ThrowsAny<Exception>(() => Load("uneven"));
                Assert.Contains("The length of line 3 is different from all preceding lines.", e.InnerException.Message);
            }
            finally { Directory.Delete(folder, true); }
        }
    }
}
