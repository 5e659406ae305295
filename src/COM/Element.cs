/*
 * Presents one recognized glyph to COM clients. It returns the character, its confidence and its
 * bounding rectangle from the engine Element struct copied in at construction.
 */
using System;
using System.Drawing;
using SimpleLPR2;
using System.Runtime.InteropServices;

namespace SimpleLPR2.COM
{
   [
      ComVisible(true),
      Guid("60B65CB4-F000-4DD8-B052-8EE88707B50B"),
      ClassInterface(ClassInterfaceType.None)
   ]
   sealed class Element : IElement
   {
      public char glyph
      {
         get
         {
            return _elem.glyph;
         }
      }

      public float confidence
      {
         get
         {
            return _elem.confidence;
         }
      }

      /// <summary>
      /// Rectangle is a value type, so callers get a copy and cannot alter the stored box.
      /// </summary>
      public Rectangle bbox
      {
         get
         {
            return _elem.bbox;
         }
      }

      internal Element(SimpleLPR2.Element elem)
      {
         _elem = elem;
      }

      SimpleLPR2.Element _elem;
   }
}
