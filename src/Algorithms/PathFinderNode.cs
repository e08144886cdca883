using System;

namespace BlockSlider.Algorithms
{
   /// <summary>
   /// Position fields are SByte, so grid coordinates must lie within -128 to 127.
   /// </summary>
   public struct PathFinderNode
   {
      #region Variables Declaration
      public Int32 F; // f = gone + heuristic  
      public Int32 G;
      public Int32 H;  // Heuristic  
      public SByte X;     // Node position  
      public SByte Y;
      public SByte PX;    // Parent's position  
      public SByte PY;
      public SByte depth;
      public Byte grid;  // is it on open or closed list, or neither  
      public bool blocked;
      #endregion
   }
}
