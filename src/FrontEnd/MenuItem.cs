#region Using statements

using System;

using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

#endregion

namespace BlockSlider.FrontEnd {
    //this interface must be implimented by any menu items which wish to be added to any menu.

    /// <summary>
    /// Describes the base requirements of any IMenuItem within a menu.
    /// </summary>
    internal interface IMenuItem {

        int Index { get; set; }

        bool Selectable { get; set; }

        bool Enabled { get; set; }

        Color TextColour { get; set; }

        bool IsHighlighted { get; set; }

        bool Heading { get; set; }

        Vector2 Position { get; set; }

        /// <summary>
        /// Size has no setter, so a menu can place an item through Position but must take its
        /// dimensions from the item.
        /// </summary>
        Vector2 Size { get; }

        /// <summary>
        /// Receives the PlayerIndex of whoever pressed the button.
        /// </summary>
        void Select(PlayerIndex buttonPresser);

        void Update(GameTime gameTime);

        void Draw(SpriteBatch spriteBatch, GameTime gameTime);

    }
}
