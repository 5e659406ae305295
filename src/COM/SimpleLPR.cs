/*
 * Provides the COM-creatable entry object. Its public constructor sets up the engine, and each
 * member then forwards to it with int-to-UInt32 casts. Processors and version numbers come back
 * wrapped in COM types. The engine is released from Dispose or from the finalizer, while each
 * created Processor disposes its own engine processor.
 */
using System;
using System.Runtime.InteropServices;
using SimpleLPR2;

namespace SimpleLPR2.COM
{
   [
      ClassInterface(ClassInterfaceType.None),
      Guid("C18B0997-75ED-4238-ADDF-9851E964B973"),
      ComVisible(true)
   ]
   public sealed class SimpleLPR : ISimpleLPR, IDisposable
   {
      /// <summary>
      /// Owned by this wrapper; every interface member dereferences it.
      /// </summary>
      SimpleLPR2.ISimpleLPR _lpr;

      /// <summary>
      /// Shared by Dispose and the finalizer; the engine may be disposed twice if both run. The
      /// engine is null when setup threw in the constructor, and the finalizer still runs then.
      /// </summary>
      private void cleanup()
      {
         if (_lpr != null)
         {
            _lpr.Dispose();
         }
      }

      public void Dispose()
      {
         cleanup();
         // Suppressing finalization after disposal stops the finalizer from running cleanup again
         // later.
         GC.SuppressFinalize(this);
      }

      /// <summary>
      /// A public parameterless constructor lets COM clients create the class. Any exception from
      /// Setup propagates to the creator.
      /// </summary>
      public SimpleLPR()
      {
         _lpr = SimpleLPR2.SimpleLPR.Setup();
      }

      ~SimpleLPR()
      {
         cleanup();
      }
      
      #region Interface methods
      public int numSupportedCountries
      {
         get
         {
            return (int)_lpr.numSupportedCountries;
         }
      }

      public string get_countryCode(int id)
      {
         // As in Processor, a negative id wraps to a large UInt32, so -1 arrives as 4294967295.
         return _lpr.get_countryCode((UInt32)id);
      }

      public float get_countryWeight(int id)
      {
         return _lpr.get_countryWeight((UInt32)id);
      }

      public void set_countryWeight(int id, float val)
      {
         _lpr.set_countryWeight((UInt32)id, val);
      }

      public float get_countryWeight(string id)
      {
         return _lpr.get_countryWeight(id);
      }

      public void set_countryWeight(string id, float val)
      {
         _lpr.set_countryWeight(id, val);
      }

      public void realizeCountryWeights()
      {
         _lpr.realizeCountryWeights();
      }

      /// <summary>
      /// Each call wraps a new engine processor in its own COM Processor, which then takes over
      /// disposing it.
      /// </summary>
      public IProcessor createProcessor()
      {
         SimpleLPR2.IProcessor proc = _lpr.createProcessor();
         IProcessor ret = new COM.Processor(proc);
         return ret;
      }

      public void set_productKey(string productKeyPath)
      {
         _lpr.set_productKey(productKeyPath);
      }

      /// <summary>
      /// Byte[] and byte[] are the same type, so this implements the interface's byte-array
      /// overload.
      /// </summary>
      public void set_productKey(Byte [] productKey)
      {
         _lpr.set_productKey(productKey);
      }

      public IVersionNumber versionNumber
      {
         get
         {
            // VersionNumber is a struct, so the returned wrapper holds a copy taken at this read.
            SimpleLPR2.VersionNumber vn = _lpr.versionNumber;
            return new COM.VersionNumber(vn);
         }
      }
      #endregion
   }
}
