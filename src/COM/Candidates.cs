/*
 * Exposes a list of engine candidates to COM clients by count and zero-based index. Each requested
 * item is wrapped in a new Candidate only when it is asked for.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using SimpleLPR2;

namespace SimpleLPR2.COM
{
   [
      ClassInterface(ClassInterfaceType.None),
      Guid("EFA48837-5051-46BF-8AF2-099CEA814825"),
      ComVisible(true)
   ]
   sealed class Candidates : ICandidates
   {
      public int numCandidates
      {
         get
         {
            return _candidates.Count;
         }
      }

      /// <summary>
      /// Valid ids run from 0 to numCandidates - 1, and any other id makes the list indexer throw
      /// ArgumentOutOfRangeException. Each call returns a new wrapper holding a copy of the struct.
      /// </summary>
      public ICandidate get_candidate(int id)
      {
         SimpleLPR2.Candidate cand = _candidates[id];
         return new COM.Candidate(cand);
      }

      internal Candidates(List<SimpleLPR2.Candidate> candidates)
      {
         _candidates = candidates;
      }

      List<SimpleLPR2.Candidate> _candidates;
   }
}
