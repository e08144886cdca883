/*
 * Declares two void callback signatures with the same shape, each taking one MenuOption argument.
 */
#region Using statements


using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

#endregion

namespace BlockSlider.FrontEnd {
    internal delegate void OnSelected(MenuOption option);
    internal delegate void OnHighlighted(MenuOption option);
}
