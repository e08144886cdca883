/*
 * Draws the bottom HUD panel for the current player: a coloured panel above a base strip, the
 * player's name and gamer picture, and controller prompts suited to the game state. LoadContent
 * fills the static textures and default names and must run before the constructor, whose base call
 * reads those textures and HUDManager.Instance. The constructor lays out four fixed prompt slots
 * and registers itself as Instance. Update copies state from the logic's HUD info each frame, and
 * Draw rebuilds the panel by moving the inherited area rectangle as a cursor.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using static BlockSlider.GameLogic;
using BlockSlider;

namespace BlockSlider.HUD
{
    class ControlPrompt : HUDBase
    {
        /// <summary>
        /// Last constructed prompt, exposed through Instance.
        /// </summary>
        static private ControlPrompt instance = null;

        /// <summary>
        /// Index 0-3 is the player number, matching the blue, red, yellow, green order of the
        /// texture arrays.
        /// </summary>
        static private string[] defaultPlayerNames = new string[4] { "Player 1", "Player 2", "Player 3", "Player 4" };
        static private string[] playerNames = new string[4];

        /// <summary>
        /// Base strip drawn under the coloured panel; its size fixes where the panel and prompt
        /// slots go.
        /// </summary>
        static private Texture2D controlPromptBaseTexture = null;
        /// <summary>
        /// Large and small coloured panels, indexed by player number; the small ones are used in
        /// the compact view.
        /// </summary>
        static private Texture2D[] controlPromptTextures = null;
        static private Texture2D[] controlPromptSmallTextures = null;

        /// <summary>
        /// Current picture per player; defaultGamerPics holds the fallbacks that SetGamer and
        /// LoadContent restore.
        /// </summary>
        static private Texture2D[] gamerPics = null;
        static private Texture2D[] defaultGamerPics = null;

        /// <summary>
        /// Four 28x28 button slots in a 2x2 grid, each paired with the text position to the right
        /// of its icon.
        /// </summary>
        private Rectangle[] promptButtonArea = null;
        private Vector2[] promptStringPosition = null;
        private GameState gameState;
        private bool showControls;
        /// <summary>
        /// Stays -1 until the first Update copies a player number.
        /// </summary>
        private int playerIndex = -1;
        private bool playerBlockSelected = false;
        private bool nextBlockIsStart = false;
        private bool previousBlockIsStart = false;
        private bool canCycleBlocks = false;
        private bool canSelectIceBlock = false;
        private bool canPlaceIceBlock = false;
        private bool pushBlock = false;
        private bool showFullControls = true;
        private int winner;
        private float timeTillTurnStart = 5.0f;   // default so that it doesn't show "0", or nothing, for a split second.
        private string gameOverMessage = "Congratulations, you are the winner!";
        public static ControlPrompt Instance { get { return instance; } }
        /// <summary>
        /// Largest footprint of the prompt: a large panel stacked on the base strip. Needs
        /// LoadContent to have run.
        /// </summary>
        public static Point MaxSize
        {
            get
            {
                Point pt = Point.Zero;
                pt.X = controlPromptTextures[0].Width;
                pt.Y = controlPromptTextures[0].Height;
                pt.Y += controlPromptBaseTexture.Height;
                return pt;
            }
        }

        /// <summary>
        /// Loads every texture and resets all four pictures and names to the defaults, which
        /// discards any earlier SetGamer changes.
        /// </summary>
        public static void LoadContent(ContentManager content)
        {
            controlPromptBaseTexture = content.Load<Texture2D>("MaterialSrc/BottomPanelBase");
            controlPromptTextures = new Texture2D[] {
                content.Load<Texture2D>("MaterialSrc/BottomPanelLarge_Blue"), 
                content.Load<Texture2D>("MaterialSrc/BottomPanelLarge_Red"), 
                content.Load<Texture2D>("MaterialSrc/BottomPanelLarge_Yellow"),
                content.Load<Texture2D>("MaterialSrc/BottomPanelLarge_Green")};

            controlPromptSmallTextures = new Texture2D[] {
                content.Load<Texture2D>("MaterialSrc/BottomPanelSmall_Blue"), 
                content.Load<Texture2D>("MaterialSrc/BottomPanelSmall_Red"), 
                content.Load<Texture2D>("MaterialSrc/BottomPanelSmall_Yellow"),
                content.Load<Texture2D>("MaterialSrc/BottomPanelSmall_Green")};

            defaultGamerPics = new Texture2D[] {
                content.Load<Texture2D>("MaterialSrc/Gamerpic_Blue"),
                content.Load<Texture2D>("MaterialSrc/Gamerpic_Red"),
                content.Load<Texture2D>("MaterialSrc/Gamerpic_Yellow"),
                content.Load<Texture2D>("MaterialSrc/Gamerpic_Green") };
            gamerPics = new Texture2D[4];
            for (int i = 0; i < 4; i++)
            {
                gamerPics[i] = defaultGamerPics[i];
                playerNames[i] = defaultPlayerNames[i];
            }

        }

        /// <summary>
        /// A null pic or tag restores that player's default; playerIndex must be 0-3 to index the
        /// arrays.
        /// </summary>
        public void SetGamer(int playerIndex, Texture2D pic, String tag){

            if (pic == null){
                gamerPics[playerIndex] = defaultGamerPics[playerIndex];
            }else{
                gamerPics[playerIndex] = pic;
            }

            if (tag == null){
                playerNames[playerIndex] = defaultPlayerNames[playerIndex];
            }else{
                playerNames[playerIndex] = tag;
            }
        }

        /// <summary>
        /// Centres the base strip horizontally and lifts it one twentieth of the screen height
        /// above the bottom edge, the same margin the front-end footer uses.
        /// </summary>
        public ControlPrompt()
            : base(new Rectangle((int)HUDManager.Instance.ScreenSize.X / 2 - controlPromptBaseTexture.Width / 2,
                (int)HUDManager.Instance.ScreenSize.Y - controlPromptBaseTexture.Height - (int)HUDManager.Instance.ScreenSize.Y / 20,
                controlPromptBaseTexture.Width, controlPromptBaseTexture.Height),
                0, HUDManager.Instance.SmallFont, Color.White, controlPromptTextures[0], Color.White)
        {
            // Offsets in pixels relative to the base strip's top-left corner.
            this.stringPosition.X = this.area.X + 51;
            this.stringPosition.Y = this.area.Y + 16;

            this.promptButtonArea = new Rectangle[4];
            this.promptStringPosition = new Vector2[4];
            // Slot 0 is 130 right of and 70 above the base strip, slot 1 is 210 to its right, and
            // slots 2 and 3 are 32 pixels below those; each text starts 32 right and 2 down from
            // its icon. The slots are computed once from the area at construction, while Draw
            // recomputes area on every call.
            this.promptButtonArea[0].X = this.area.X + 130;
            this.promptButtonArea[0].Y = this.area.Y - 70;
            this.promptButtonArea[0].Width = 28;
            this.promptButtonArea[0].Height = 28;
            this.promptStringPosition[0].X = this.promptButtonArea[0].X + 32;
            this.promptStringPosition[0].Y = this.promptButtonArea[0].Y + 2;
            this.promptButtonArea[1].X = this.promptButtonArea[0].X + 210;
            this.promptButtonArea[1].Y = this.promptButtonArea[0].Y;
            this.promptButtonArea[1].Width = this.promptButtonArea[0].Width;
            this.promptButtonArea[1].Height = this.promptButtonArea[0].Height;
            this.promptStringPosition[1].X = this.promptButtonArea[1].X + 32;
            this.promptStringPosition[1].Y = this.promptButtonArea[1].Y + 2;
            this.promptButtonArea[2].X = this.promptButtonArea[0].X;
            this.promptButtonArea[2].Y = this.promptButtonArea[0].Y + 32;
            this.promptButtonArea[2].Width = this.promptButtonArea[0].Width;
            this.promptButtonArea[2].Height = this.promptButtonArea[0].Height;
            this.promptStringPosition[2].X = this.promptButtonArea[2].X + 32;
            this.promptStringPosition[2].Y = this.promptButtonArea[2].Y + 2;
            this.promptButtonArea[3].X = this.promptButtonArea[1].X;
            this.promptButtonArea[3].Y = this.promptButtonArea[2].Y;
            this.promptButtonArea[3].Width = this.promptButtonArea[0].Width;
            this.promptButtonArea[3].Height = this.promptButtonArea[0].Height;
            this.promptStringPosition[3].X = this.promptButtonArea[3].X + 32;
            this.promptStringPosition[3].Y = this.promptButtonArea[3].Y + 2;
            ControlPrompt.instance = this;
        }


        /// <summary>
        /// Write-only; Update also overwrites winner from the logic info on every frame the prompt
        /// is shown.
        /// </summary>
        public int Winner
        {
            set
            {
                this.winner = value;
            }
        }

        /// <summary>
        /// Update the class with the new information
        /// NOTE: Does nothing if the class shoudn't be shown
        /// NOTE: Sets the class fields with the new fields if shown
        /// <param name="gameTime">        GameTime of the Update Cycle </param>
        /// <param name="logicUpdate">     HUD Update from the LogicUnit </param>
        /// </summary>
        public override void Update(GameTime gameTime, GameLogicHUDUpdateInfo logicUpdate)
        {
            // When hidden, returns before copying anything, so the fields keep the values from the
            // last shown frame.
            this.Show = logicUpdate.showControlPrompt;
            if (!this.Show)
            {
                return;
            }
            this.showControls = logicUpdate.showControls;
            this.gameState = logicUpdate.gameState;

            // Each player's compact/full choice, forced to full in the waiting, game-over and
            // premature-end states so those always use the large panel.
            this.showFullControls = logicUpdate.showFullControls[logicUpdate.playerNumber];

            if (this.gameState == GameState.WaitForNextPlayer ||
                this.gameState == GameState.GameOver ||
                this.gameState == GameState.GameEndedPrematurely)
            {
                this.showFullControls = true;
            }

            // Panel colour follows the player number; a number outside 0-3 leaves the previous
            // background in place.
            if ((logicUpdate.playerNumber >= 0) && (logicUpdate.playerNumber < 4))
            {
                if (this.showFullControls)
                {
                    this.Background = controlPromptTextures[logicUpdate.playerNumber];
                }
                else
                {
                    this.Background = controlPromptSmallTextures[logicUpdate.playerNumber];
                }
            }

            this.playerIndex = logicUpdate.playerNumber;
            this.winner = logicUpdate.winningPlayer;
            // The message only refreshes in the GameOver state, so the previous one is kept in all
            // other states.
            if (this.gameState == GameState.GameOver)
            {
                this.gameOverMessage = logicUpdate.gameOverMessage;
            }
            this.playerBlockSelected = logicUpdate.playerBlockSelected;
            this.nextBlockIsStart = logicUpdate.nextBlockIsStart;
            this.previousBlockIsStart = logicUpdate.previousBlockIsStart;
            this.canCycleBlocks = logicUpdate.canCycleBlocks;
            this.canSelectIceBlock = logicUpdate.canSelectIceBlock;
            this.canPlaceIceBlock = logicUpdate.canPlaceIceBlock;
            this.pushBlock = logicUpdate.pushBlock;
            // Clamped so the countdown never goes below zero.
            this.timeTillTurnStart = Math.Max(logicUpdate.timeTillTurnStart, 0.0f);
        }

        public override void Draw(GameTime gameTime)
        {
            if (!this.Show)
            {
                return;
            }
            // Area is recomputed on every call because the rest of the method moves it around as a
            // drawing cursor; it starts as the base strip, which is drawn first.
            this.area.X = (int)HUDManager.Instance.ScreenSize.X / 2 - controlPromptBaseTexture.Width / 2;
            this.area.Y = (int)HUDManager.Instance.ScreenSize.Y - controlPromptBaseTexture.Height - (int)HUDManager.Instance.ScreenSize.Y / 20;
            this.area.Width = controlPromptBaseTexture.Width;
            this.area.Height = controlPromptBaseTexture.Height;
            HUDManager.Instance.SpriteBatch.Draw(ControlPrompt.controlPromptBaseTexture, this.area, this.backgroundColor);

            // The coloured panel sits directly above the base strip at the same X; call its
            // top-left P, since the following offsets are relative to it.
            this.area.Y -= this.background.Height;
            this.area.Height = this.background.Height;
            HUDManager.Instance.SpriteBatch.Draw(this.background, this.area, this.backgroundColor);

            // The name is drawn in the large font at P+(55,26), and the small font is restored for
            // the prompts.
            this.Font = HUDManager.Instance.LargeFont;
            Vector2 pos = this.stringPosition;
            pos.X = this.area.X + 55;
            pos.Y = this.area.Y + 26;
            this.DrawDropShadowString(playerNames[this.playerIndex], pos);
            this.Font = HUDManager.Instance.SmallFont;

            // Area becomes a 28x28 slot at P+(520,28), used for the Y button in the compact view.
            this.area.X += 520;
            this.area.Y += 28;
            this.area.Width = 28;
            this.area.Height = 28;

            // Compact view: only the Y button, with "Show" at P+(467,30), then stop.
            if(!showFullControls){
                HUDManager.Instance.SpriteBatch.Draw(HUDManager.Instance.Buttons[(int)HUDManager.XBoxButtons.Y], this.area, Color.White);
                pos.X += 412;
                pos.Y += 4;
                this.DrawDropShadowString("Show", pos);

                return;
            }

            // Full view: area moves to P+(55,57) and is made 2 pixels larger than the picture.
            // Drawing the picture in black there and again in white 1 pixel in gives it a 1-pixel
            // black frame. Sizes come from gamerPics[0], so every player's picture is drawn at
            // that size.
            this.area.X -= 465;
            this.area.Y += 29;
            this.area.Width = gamerPics[0].Width + 2;
            this.area.Height = gamerPics[0].Height + 2;
            HUDManager.Instance.SpriteBatch.Draw(gamerPics[playerIndex], this.area, Color.Black);
            this.area.X +=  1;
            this.area.Y+= 1;
            this.area.Width = gamerPics[0].Width;
            this.area.Height = gamerPics[0].Height;
            HUDManager.Instance.SpriteBatch.Draw(gamerPics[playerIndex], this.area, Color.White);

            // With controls hidden, except while waiting for the next player, only the Y button
            // with "Hide" is drawn. Area moves from P+(56,58) to P+(522,28), and the label goes to
            // P+(475,30).
            if (!showControls && this.gameState != GameState.WaitForNextPlayer)
            {
                this.area.X += 466;
                this.area.Y -= 30;
                this.area.Width = 28;
                this.area.Height = 28;
                HUDManager.Instance.SpriteBatch.Draw(HUDManager.Instance.Buttons[(int)HUDManager.XBoxButtons.Y], this.area, Color.White);
                pos.X += 420;
                pos.Y += 4;
                this.DrawDropShadowString("Hide", pos);
                return;
            }

            // The remaining states fill the four slots with prompts; with controls shown, states
            // that have no case, such as GameEndedPrematurely, show only the name and picture.
            switch (this.gameState)
            {
                case GameState.WaitForNextPlayer:

                    String timeString;
                                 
                    // Truncates the seconds for the lookup, so 3.7 shows the entry at index 3; a
                    // value past the end of the table falls back to the generic message.
                    if(timeTillTurnStart>=0 && timeTillTurnStart<BlockSlider.NumbersAsStrings.Length)
                        timeString = "Turn starts automatically in " + BlockSlider.NumbersAsStrings[(int)timeTillTurnStart] + "...";
                    else
                        timeString = "Turn will start shortly...";

                    // The countdown uses slot 0's icon corner as its text position because no icon
                    // is drawn in that slot.
                    this.DrawDropShadowString(timeString,
                        new Vector2((float)this.promptButtonArea[0].X, (float)this.promptButtonArea[0].Y));

                    if (this.showControls)
                    {
                    
                        HUDManager.Instance.SpriteBatch.Draw(
                            HUDManager.Instance.Buttons[(int)HUDManager.XBoxButtons.X], this.promptButtonArea[2], Color.White);
                        DrawDropShadowString("Begin Turn", this.promptStringPosition[2]);
                    }
                    break;
                case GameState.WaitForInput:
                    // Same Hide button and offsets as the controls-hidden branch, repeated in each
                    // active play state.
                    this.area.X += 466;
                    this.area.Y -= 30;
                    this.area.Width = 28;
                    this.area.Height = 28;
                    HUDManager.Instance.SpriteBatch.Draw(HUDManager.Instance.Buttons[(int)HUDManager.XBoxButtons.Y], this.area, Color.White);
                    pos.X += 420;
                    pos.Y += 4;
                    this.DrawDropShadowString("Hide", pos);
                    String firstString;
                    // Slot 0 offers steering once a crate is selected, otherwise A to pick a new
                    // crate.
                    if (this.playerBlockSelected)
                    {
                        HUDManager.Instance.SpriteBatch.Draw(
                            HUDManager.Instance.Buttons[(int)HUDManager.XBoxButtons.LEFT_STICK], this.promptButtonArea[0], Color.White);
                        firstString = "Set Direction";
                        this.DrawDropShadowString(firstString, this.promptStringPosition[0]);
                    }
                    else
                    {
                        HUDManager.Instance.SpriteBatch.Draw(
                            HUDManager.Instance.Buttons[(int)HUDManager.XBoxButtons.A], this.promptButtonArea[0], Color.White);
                        firstString = "New Crate";
                        this.DrawDropShadowString(firstString, this.promptStringPosition[0]);
                    }
                    
                    // Slot 1 stays blank when the ice block isn't available.
                    if (canSelectIceBlock)
                    {
                        HUDManager.Instance.SpriteBatch.Draw(
                            HUDManager.Instance.Buttons[(int)HUDManager.XBoxButtons.X], this.promptButtonArea[1], Color.White);
                        DrawDropShadowString("Use Ice Block", this.promptStringPosition[1]);
                    }

                    // Bumper prompts in slots 2 and 3 appear only when cycling is allowed; each
                    // one reads Start Position when that neighbour in the cycle is the start.
                    if (!this.canCycleBlocks)
                    {
                        break;
                    }
                    HUDManager.Instance.SpriteBatch.Draw(
                        HUDManager.Instance.Buttons[(int)HUDManager.XBoxButtons.LEFT_BUMPER], this.promptButtonArea[2], Color.White);
                    if (this.previousBlockIsStart)
                    {
                        this.DrawDropShadowString("Start Position", this.promptStringPosition[2]);
                    }
                    else
                    {
                        this.DrawDropShadowString("Previous Crate", this.promptStringPosition[2]);
                    }
                    HUDManager.Instance.SpriteBatch.Draw(
                        HUDManager.Instance.Buttons[(int)HUDManager.XBoxButtons.RIGHT_BUMPER], this.promptButtonArea[3], Color.White);
                    if (this.nextBlockIsStart)
                    {
                        this.DrawDropShadowString("Start Position", this.promptStringPosition[3]);
                        break;
                    }
                    this.DrawDropShadowString("Next Crate", this.promptStringPosition[3]);
                    break;
                case GameState.WaitForMove:
                    this.area.X += 466;
                    this.area.Y -= 30;
                    this.area.Width = 28;
                    this.area.Height = 28;
                    HUDManager.Instance.SpriteBatch.Draw(HUDManager.Instance.Buttons[(int)HUDManager.XBoxButtons.Y], this.area, Color.White);
                    pos.X += 420;
                    pos.Y += 4;
                    this.DrawDropShadowString("Hide", pos);
                    HUDManager.Instance.SpriteBatch.Draw(
                        HUDManager.Instance.Buttons[(int)HUDManager.XBoxButtons.LEFT_STICK], this.promptButtonArea[0], Color.White);
                    this.DrawDropShadowString("Set Direction", this.promptStringPosition[0]);
                    HUDManager.Instance.SpriteBatch.Draw(
                        HUDManager.Instance.Buttons[(int)HUDManager.XBoxButtons.A], this.promptButtonArea[1], Color.White);
                    // A either bashes or slides the crate depending on the logic's pushBlock flag.
                    if (this.pushBlock)
                    {
                        this.DrawDropShadowString("Bash Crate", this.promptStringPosition[1]);
                        break;
                    }
                    this.DrawDropShadowString("Slide Crate", this.promptStringPosition[1]);
                    break;
                // Move and SelectNeutralBlock show only the Hide button.
                case GameState.Move:
                    this.area.X += 466;
                    this.area.Y -= 30;
                    this.area.Width = 28;
                    this.area.Height = 28;
                    HUDManager.Instance.SpriteBatch.Draw(HUDManager.Instance.Buttons[(int)HUDManager.XBoxButtons.Y], this.area, Color.White);
                    pos.X += 420;
                    pos.Y += 4;
                    this.DrawDropShadowString("Hide", pos);
                    break;
                case GameState.SelectNeutralBlock:
                    this.area.X += 466;
                    this.area.Y -= 30;
                    this.area.Width = 28;
                    this.area.Height = 28;
                    HUDManager.Instance.SpriteBatch.Draw(HUDManager.Instance.Buttons[(int)HUDManager.XBoxButtons.Y], this.area, Color.White);
                    pos.X += 420;
                    pos.Y += 4;
                    this.DrawDropShadowString("Hide", pos);
                    break;
                case GameState.PlaceNeutralBlock:
                    this.area.X += 466;
                    this.area.Y -= 30;
                    this.area.Width = 28;
                    this.area.Height = 28;
                    HUDManager.Instance.SpriteBatch.Draw(HUDManager.Instance.Buttons[(int)HUDManager.XBoxButtons.Y], this.area, Color.White);
                    pos.X += 420;
                    pos.Y += 4;
                    this.DrawDropShadowString("Hide", pos);
                    HUDManager.Instance.SpriteBatch.Draw(
                        HUDManager.Instance.Buttons[(int)HUDManager.XBoxButtons.LEFT_STICK], this.promptButtonArea[0], Color.White);
                    this.DrawDropShadowString("Select Position", this.promptStringPosition[0]);
                    // The place prompt in slot 1 depends on canPlaceIceBlock, while the B cancel
                    // prompt in slot 2 is always shown.
                    if (canPlaceIceBlock)
                    {
                        HUDManager.Instance.SpriteBatch.Draw(
                            HUDManager.Instance.Buttons[(int)HUDManager.XBoxButtons.A], this.promptButtonArea[1], Color.White);
                        this.DrawDropShadowString("Place Ice Block", this.promptStringPosition[1]);
                    }
                    HUDManager.Instance.SpriteBatch.Draw(
                        HUDManager.Instance.Buttons[(int)HUDManager.XBoxButtons.B], this.promptButtonArea[2], Color.White);
                    this.DrawDropShadowString("Cancel", this.promptStringPosition[2]);
                    break;
                case GameState.GameOver:
                    // The message uses slot 0's corner as its text position, and Start in slot 2
                    // continues; no Hide button is drawn in this state.
                    this.DrawDropShadowString(this.gameOverMessage, new Vector2((float)this.promptButtonArea[0].X, (float)this.promptButtonArea[0].Y));
                    HUDManager.Instance.SpriteBatch.Draw(HUDManager.Instance.Buttons[(int)HUDManager.XBoxButtons.START], this.promptButtonArea[2], Color.White);
                    this.DrawDropShadowString("Continue", this.promptStringPosition[2]);
                    break;
            }
        }
    }
}
