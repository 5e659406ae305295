/*
 * Exposes the library's four-part version number to COM clients. It holds a copy of the engine's
 * VersionNumber struct taken at construction and returns its A, B, C and D fields unchanged.
 */
using System;
using SimpleLPR2;
using System.Runtime.InteropServices;

namespace SimpleLPR2.COM
{
   [
      ComVisible(true),
      Guid("3C8AFB5E-365F-4D0B-ADAF-BD973B7FE221"),
      ClassInterface(ClassInterfaceType.None)
   ]
   class VersionNumber : IVersionNumber
   {
      public int A
      {
         get
         {
            return _vn.A;
         }
      }
      public int B
      {
         get
         {
            return _vn.B;
         }
      }
      public int C
      {
         get
         {
            return _vn.C;
         }
      }
      public int D
      {
         get
         {
            return _vn.D;
         }
      }

      /// <summary>
      /// A new instance is built on each SimpleLPR.versionNumber read.
      /// </summary>
      internal VersionNumber(SimpleLPR2.VersionNumber vn)
      {
         _vn = vn;
      }

      SimpleLPR2.VersionNumber _vn;
   }
}
