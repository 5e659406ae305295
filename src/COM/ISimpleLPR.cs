/*
 * Declares the dual COM interface of the library's entry object. It offers the same country weight
 * API as IProcessor, creation of processors, loading a product key from a path or from bytes, and
 * the library version.
 */
using System;
using System.Runtime.InteropServices;
using SimpleLPR2;

namespace SimpleLPR2.COM
{
	// SimpleLPR COM interface.
	[
		ComVisible(true),
		Guid("7F0B70BD-D077-4E5B-BE43-605AEDBF3C21"),      
		InterfaceType(ComInterfaceType.InterfaceIsDual)
	]
	public interface ISimpleLPR : IDisposable
	{
		int numSupportedCountries { get; }
		string get_countryCode(int id);
		float get_countryWeight(int id);
		void set_countryWeight(int id, float val);
		float get_countryWeight(string id);
		void set_countryWeight(string id, float val);
		void realizeCountryWeights();
		/// <summary>
		/// Each call yields a new Processor wrapper, which implements IDisposable for its caller.
		/// </summary>
		IProcessor createProcessor();
		void set_productKey(string productKeyPath);
		void set_productKey(byte[] productKey); 
		IVersionNumber versionNumber { get; }
	}
}
