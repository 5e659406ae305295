/*
 * Adapts an engine processor to the COM IProcessor interface. Every member forwards to the held
 * engine object, converting signed int arguments to UInt32 and wrapping returned candidate lists
 * in Candidates. The wrapper owns the engine processor and disposes it from Dispose, or from the
 * finalizer if Dispose is never called.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Collections.Generic;
using SimpleLPR2;

namespace SimpleLPR2.COM
{
   [
      ClassInterface(ClassInterfaceType.None),
      ComVisible(true),
      Guid("418F3BF6-EF32-4113-AEDA-58C56D56D16F")
   ]
   sealed class Processor : IProcessor, IDisposable
   {
      /// <summary>
      /// Engine processor handed in by SimpleLPR.createProcessor; owned by this wrapper and
      /// released in cleanup.
      /// </summary>
      SimpleLPR2.IProcessor _proc;

      /// <summary>
      /// Shared by Dispose and the finalizer so that both paths release the engine processor.
      /// </summary>
      private void cleanup()
      {
         _proc.Dispose();
      }

      public void Dispose()
      {
         cleanup();
         // Suppressing finalization after disposal keeps the finalizer from running cleanup on the
         // engine processor again.
         GC.SuppressFinalize(this);
      }

      public int numSupportedCountries
      {
         get
         {
            // The engine count is unsigned, and the cast gives COM clients a signed int.
            return (int)_proc.numSupportedCountries;
         }
      }

      public string get_countryCode(int id)
      {
         // The cast is unchecked, so a negative id wraps around. For example, -1 becomes
         // 4294967295 and reaches the engine as a very large index instead of being stopped here.
         return _proc.get_countryCode((UInt32)id);
      }

      public float get_countryWeight(int id)
      {
         return _proc.get_countryWeight((UInt32)id);
      }

      public void set_countryWeight(int id, float val)
      {
         _proc.set_countryWeight((UInt32)id, val);
      }

      public float get_countryWeight(string id)
      {
         return _proc.get_countryWeight(id);
      }

      public void set_countryWeight(string id, float val)
      {
         _proc.set_countryWeight(id, val);
      }

      public void realizeCountryWeights()
      {
         _proc.realizeCountryWeights();
      }
      
      /// <summary>
      /// The engine returns its candidates as a list. Candidates keeps that same list by reference
      /// and wraps items only when a client indexes them.
      /// </summary>
      public ICandidates analyze(IntPtr pImgData, int widthStep, int width, int height, int maxCharHeight)
      {
         // width, height and widthStep are cast the same unchecked way, so a negative size reaches
         // the engine as a value near 2^32.
         List<SimpleLPR2.Candidate> candidates = _proc.analyze(pImgData, (UInt32)widthStep, (UInt32)width, (UInt32)height, (UInt32)maxCharHeight);
         ICandidates cands = new Candidates(candidates);
         return cands;
      }

      /// <summary>
      /// The Bitmap is handed straight to the engine; only maxCharHeight is converted here.
      /// </summary>
      public ICandidates analyze(Bitmap img, int maxCharHeight)
      {
         List<SimpleLPR2.Candidate> candidates = _proc.analyze(img, (UInt32)maxCharHeight);
         ICandidates cands = new Candidates(candidates);
         return cands;
      }
      
      /// <summary>
      /// Same flow as the buffer overload, with three extra float weights passed to the engine
      /// unchanged.
      /// </summary>
      public ICandidates analyze_C3(IntPtr pImgData, int widthStep, int width, int height, int maxCharHeight, float fWeight0, float fWeight1, float fWeight2)
      {
         List<SimpleLPR2.Candidate> candidates = _proc.analyze_C3(pImgData, (UInt32)widthStep, (UInt32)width, (UInt32)height, (UInt32)maxCharHeight, fWeight0, fWeight1, fWeight2);
         ICandidates cands = new Candidates(candidates);
         return cands;
      }
      
      /// <summary>
      /// Mirrors analyze_C3 but calls the engine's analyze_C4 with the same arguments.
      /// </summary>
      public ICandidates analyze_C4(IntPtr pImgData, int widthStep, int width, int height, int maxCharHeight, float fWeight0, float fWeight1, float fWeight2)
      {
         List<SimpleLPR2.Candidate> candidates = _proc.analyze_C4(pImgData, (UInt32)widthStep, (UInt32)width, (UInt32)height, (UInt32)maxCharHeight, fWeight0, fWeight1, fWeight2);
         ICandidates cands = new Candidates(candidates);
         return cands;
      }

      /// <summary>
      /// Loading the file is left to the engine call; this wrapper only converts maxCharHeight and
      /// wraps the result.
      /// </summary>
      public ICandidates analyze(string imgPath, int maxCharHeight)
      {
         List<SimpleLPR2.Candidate> candidates = _proc.analyze(imgPath, (UInt32)maxCharHeight);
         ICandidates cands = new Candidates(candidates);
         return cands;
      }

      internal Processor(SimpleLPR2.IProcessor proc)
      {
         _proc = proc;
      }

      /// <summary>
      /// Runs only when Dispose was not called, releasing the engine processor once the object is
      /// collected.
      /// </summary>
      ~Processor()
      {
         cleanup();
      }
   }
}
