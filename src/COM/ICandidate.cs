/*
 * Declares the dual COM interface through which clients read a candidate plate's text, country,
 * confidence, background polarity and glyph collection.
 */
using System;
using System.Runtime.InteropServices;
using SimpleLPR2;

namespace SimpleLPR2.COM
{
   [
      ComVisible(true),
      Guid("2509AEF4-20F8-4A64-B628-02B5CF553CFE"),      
      InterfaceType(ComInterfaceType.InterfaceIsDual)
   ]
	public interface ICandidate
	{
      string text { get; }
      string country { get; }
      float confidence { get; }
      bool brightBackground { get; }
      IElements elements { get; }
   }
}
