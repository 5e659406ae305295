/*
 * Declares the dual COM interface for a candidate collection, read by its count plus a zero-based
 * index method.
 */
using System;
using System.Runtime.InteropServices;
using SimpleLPR2;

namespace SimpleLPR2.COM
{
	[
		ComVisible(true),
		Guid("123821AF-78DB-4DAB-872E-12C7B577DB5B"),      
		InterfaceType(ComInterfaceType.InterfaceIsDual)
	]
	public interface ICandidates
	{
		int numCandidates{ get; }
		ICandidate get_candidate(int id);
	}
}
