/*
 * Gives COM clients indexed access to the glyphs of one candidate. It holds the engine's list by
 * reference and wraps each requested glyph in a new Element.
 */
using System;
using System.Collections.Generic;
using SimpleLPR2;
using System.Runtime.InteropServices;

namespace SimpleLPR2.COM
{
   [
      ComVisible(true),
      Guid("EFF40DB6-0B16-4F0A-9298-F26AD8C32944"),
      ClassInterface(ClassInterfaceType.None)
   ]
   sealed class Elements : IElements
   {
      public int numElements
      {
         get
         {
            return _elements.Count;
         }
      }

      /// <summary>
      /// Valid ids run from 0 to numElements - 1, and any other id makes the list indexer throw
      /// ArgumentOutOfRangeException.
      /// </summary>
      public IElement get_element(int id)
      {
         SimpleLPR2.Element elem = _elements[id];
         return new COM.Element(elem);
      }

      internal Elements(List<SimpleLPR2.Element> elements)
      {
         _elements = elements;
      }

      System.Collections.Generic.List<SimpleLPR2.Element> _elements;
   }
}
