using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Collections.Generic;

namespace SimpleLPR2
{
   // Represents a license plate element, or glyph.
   [ComVisible(false)]
   [StructLayout(LayoutKind.Sequential)]
   public struct Element
   {
      // Element's text value.
      public char glyph;

      // Element's confidence.
      public float confidence;

      // Element's location on the image.
      public Rectangle bbox;      
   }

   /// <summary>
   /// One plate reading. Sequential layout keeps field order fixed, though the string and list
   /// fields are managed references.
   /// </summary>
   [ComVisible(false)]
   [StructLayout(LayoutKind.Sequential)]
   public struct Candidate
   {
      // Candidate's text value.
      public string text;

      // Candidate's suggested country.
      public string country;

      // Candidate's confidence.
      public float confidence;

      // Candidate's brightbackground.
      public bool brightBackground;

      // Individual glyphs that comprise the plate.
      public List<Element> elements;
   }

   /// <summary>
   /// A four-part version number, in the field order A, B, C, D.
   /// </summary>
   [ComVisible(false)]
   [StructLayout(LayoutKind.Sequential)]
   public struct VersionNumber
   {
      public int A;
      public int B;
      public int C;
      public int D;
   }

   /// <summary>
   /// Engine-side processor contract; sizes and ids are unsigned, and the COM layer casts to and
   /// from int.
   /// </summary>
   [ComVisible(false)]
   public interface IProcessor : IDisposable
   {
      #region Country API

      // Returns number of supported countries.
      UInt32 numSupportedCountries
      {
         get;
      }

      // Returns country ID by country's index.
      string get_countryCode(UInt32 id);

      // Returns/sets country's weight.
      float get_countryWeight(UInt32 id);
      void set_countryWeight(UInt32 id, float val);

      // Returns/sets country's weight.
      float get_countryWeight(string id);
      void set_countryWeight(string id, float val);

      // Realizes all country weights.
      void realizeCountryWeights();
      #endregion

      #region Methods for analyzing the license plate

      // Analyze using an image buffer
      List<Candidate> analyze(IntPtr pImgData, UInt32 widthStep, UInt32 width, UInt32 height, UInt32 maxCharHeight);

      /// <summary>
      /// Same buffer arguments as analyze, with three float weights.
      /// </summary>
      List<Candidate> analyze_C3(IntPtr pImgData, UInt32 widthStep, UInt32 width, UInt32 height, UInt32 maxCharHeight,
                                 float fWeight0, float fWeight1, float fWeight2);

      List<Candidate> analyze_C4(IntPtr pImgData, UInt32 widthStep, UInt32 width, UInt32 height, UInt32 maxCharHeight,
                                 float fWeight0, float fWeight1, float fWeight2);

      // Analyze using an in-memory image
      List<Candidate> analyze(Bitmap img, UInt32 maxCharHeight);

      // Analyze using an on-disk image
      List<Candidate> analyze(string imgPath, UInt32 maxCharHeight);
      #endregion    
   }

   /// <summary>
   /// Engine contract. Implementations own native resources, so Dispose must be called.
   /// </summary>
   [ComVisible(false)]
   public interface ISimpleLPR : IDisposable
   {
      #region Country API

      // Returns number of supported countries.
      UInt32 numSupportedCountries
      {
         get;
      }

      // Returns country ID by country's index.
      string get_countryCode(UInt32 id);

      // Returns/sets country's weight.
      float get_countryWeight(UInt32 id);
      void set_countryWeight(UInt32 id, float val);

      // Returns/sets country's weight.
      float get_countryWeight(string id);
      void set_countryWeight(string id, float val);

      // Realizes all country weights.
      void realizeCountryWeights();
      #endregion

      #region Method for creating new processors
      // Returns a new license plate processor.
      IProcessor createProcessor();
      #endregion

      #region Products Keys API

      // Sets the product key file to load into the recognition library.
      void set_productKey(string productKeyPath);

      // Sets the product key bytes to load into the recognition library.
      void set_productKey(Byte[] productKey);
      #endregion

      // Gets the version number of the recognition library.
      VersionNumber versionNumber{ get;}
   }
}
