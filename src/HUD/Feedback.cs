/*
 * Declares an empty HUD class whose constructor does nothing.
 */
namespace BlockSlider.HUD
{
    class Feedback
    {
        public Feedback()
        {
        }
    }
}
