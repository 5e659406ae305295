/*
 * Declares the dual COM interface for an analyzer. It covers country weight queries and updates by
 * index or by code, a call to realize those weights, and plate analysis from a raw buffer, a
 * Bitmap or a file path. Integer arguments here are signed int, while the engine interface it
 * mirrors takes UInt32.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using SimpleLPR2;

namespace SimpleLPR2.COM
{
	[
		ComVisible(true),
		Guid("9CF7D870-F157-44F1-B47B-2D5CFAC95413"),      
		InterfaceType(ComInterfaceType.InterfaceIsDual)
	]
	public interface IProcessor : IDisposable
	{
		int numSupportedCountries { get; }
		string get_countryCode(int id);
		float get_countryWeight(int id);
		void set_countryWeight(int id, float val);
		float get_countryWeight(string id);
		void set_countryWeight(string id, float val);
		void realizeCountryWeights();
		/// <summary>
		/// Processor passes every int parameter of the analyze methods to the engine cast to
		/// UInt32, without range checks.
		/// </summary>
		ICandidates analyze(IntPtr pImgData, int widthStep, int width, int height, int maxCharHeight);
		ICandidates analyze_C3(IntPtr pImgData, int widthStep, int width, int height, int maxCharHeight,
                                 float fWeight0, float fWeight1, float fWeight2);
		ICandidates analyze_C4(IntPtr pImgData, int widthStep, int width, int height, int maxCharHeight,
                                 float fWeight0, float fWeight1, float fWeight2);
		ICandidates analyze(Bitmap img, int maxCharHeight);
		ICandidates analyze(string imgPath, int maxCharHeight);
	}
}
