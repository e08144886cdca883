namespace BlockSlider
{
    #region Entry Point
    /// <summary>
    /// The main class.
    /// </summary>
    static class Program    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // Run blocks until the game exits, and the using block then disposes it.
            using (BlockSlider game = new BlockSlider())
            {
                game.Run();
            }
        }
    }
    #endregion
}
