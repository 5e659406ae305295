/*
 * Declares the dual COM interface that exposes a single glyph's character, confidence and bounding
 * rectangle on the image.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using SimpleLPR2;

namespace SimpleLPR2.COM
{
	[
		ComVisible(true),
		Guid("BF85EDBA-573B-42DB-9BA6-C45A1A26B5A0"),      
		InterfaceType(ComInterfaceType.InterfaceIsDual),
	]
	public interface IElement
	{
		char glyph { get; }
		float confidence { get; }
		Rectangle bbox { get; }
	}
}
