/*
 * Declares the dual COM interface that reports the library version as four integer parts, A
 * through D.
 */
using System;
using System.Runtime.InteropServices;
using SimpleLPR2;

namespace SimpleLPR2.COM
{
	[
		ComVisible(true),
		Guid("BC9E764C-A189-46DE-8E53-E139359879F3"),      
		InterfaceType(ComInterfaceType.InterfaceIsDual),
	]
	public interface IVersionNumber
	{
		int A  { get; }
		int B  { get; }
		int C  { get; }
		int D  { get; }
	}
}
