/*
 * Wraps one recognition candidate from the SimpleLPR2 engine as a COM-visible object, and each
 * property read is forwarded to the struct held in _cand. Because that struct was copied in at
 * construction, reads return that copy's values. Its glyph list is still shared by reference.
 */
using System;
using SimpleLPR2;
using System.Runtime.InteropServices;

namespace SimpleLPR2.COM
{
   [
      ComVisible(true),
      Guid("C537B2A9-0BEC-4808-80F3-1D25EBCBB1B8"),     
      ClassInterface(ClassInterfaceType.None)
   ]
   sealed class Candidate : ICandidate
   {      
      public string text
      {
         get
         {
            return _cand.text;
         }
      }

      public string country
      {
         get
         {
            return _cand.country;
         }
      }

      public float confidence
      {
         get
         {
            return _cand.confidence;
         }
      }

      public bool brightBackground
      {
         get
         {
            return _cand.brightBackground;
         }
      }

      /// <summary>
      /// Each read builds a new Elements wrapper over the same list, so two reads give distinct COM
      /// objects that share one set of glyphs.
      /// </summary>
      public IElements elements
      {
         get
         {
            return new Elements(_cand.elements);
         }
      }

      internal Candidate(SimpleLPR2.Candidate cand)
      {
         _cand = cand;
      }

      SimpleLPR2.Candidate _cand;
   }
}
