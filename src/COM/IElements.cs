/*
 * Declares the dual COM interface for a glyph collection, read by its count and a zero-based index
 * method.
 */
using System;
using System.Runtime.InteropServices;
using SimpleLPR2;

namespace SimpleLPR2.COM
{
	[
		ComVisible(true),
		Guid("B475862D-FC38-46D3-AA8E-98EB0F117F39"),      
		InterfaceType(ComInterfaceType.InterfaceIsDual),
	]
	public interface IElements
	{
		int numElements { get; }

		IElement get_element(int id);
	}
}
