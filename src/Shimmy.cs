/*
 * Loads a native library at run time from a folder picked by the process's pointer size, binds
 * each exported function to a typed delegate, and exposes thin wrappers that pass handles and
 * arguments straight to those delegates. Construction runs setup, which finds the DLL, loads it
 * and fills the delegate fields; the wrappers then forward calls and turn returned UTF-16 pointers
 * into managed strings. Lifetime is shared: callers move _cRefs through onNewRef and onReleaseRef,
 * and while that count is positive the finalizer puts the object back in the finalization queue,
 * so the module is freed only by Dispose or by a finalizer pass at zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace SimpleLPR2
{
	class Shimmy : IDisposable
	{
		#region "binding declarations"

		// constant strings used for exceptions
		const string gcMsgNativeNotFound = "SimpleLPR2_native.dll not found. Check that the contents of the 'native' folder is accessible. In case you can not find it in your application folder please copy the full contents of the 'native' folder to the same directory where SimpleLPR2.dll is located in your application. Depending on the project configuration Visual Studio can make a local copy of referenced assemblies, in that case you should also copy the 'native' folder there. The 'native' folder in the SDK can be found in [PROGRAM FILES]\\Belrovo\\SimpleLPR 2.4\\bin";
		/// <summary>
		/// Used in setup when IntPtr.Size is 4 (a 32-bit process), after the file was found but
		/// LoadLibrary returned zero; the x64 text below covers the other case.
		/// </summary>
		const string gcMsgCouldNotLoadNativex86 = "Unable to load SimpleLPR2_native.dll . Verify that the Visual C++ 2012 redistributable runtime for x86 has been installed in your system. You can download it from: http://www.microsoft.com/en-us/download/details.aspx?id=30679";
		const string gcMsgCouldNotLoadNativex64 = "Unable to load SimpleLPR2_native.dll . Verify that the Visual C++ 2012 redistributable runtime for x64 has been installed in your system. You can download it from: http://www.microsoft.com/en-us/download/details.aspx?id=30679";

		// Prototypes: Native.

		[StructLayout(LayoutKind.Sequential, Pack=8)]
		public struct SIMPLELPR_VersionNumber
		{
			/// <summary>
			/// The four UInt32 parts are filled in declared order by versionNumber_get through an
			/// out parameter, so this order must match the native struct.
			/// </summary>
			public UInt32 A;
			public UInt32 B;
			public UInt32 C;
			public UInt32 D;
		}
		
		/// <summary>
		/// Nested inside SIMPLELPR_Element, so its 16 bytes of four Int32 fields set the offset of
		/// every field that follows it there.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=8)]
		public struct SIMPLELPR_Rect
		{
			public Int32 left;
			public Int32 top;
			public Int32 width;
			public Int32 height;
		}

		/// <summary>
		/// With sequential layout the float sits at offset 0 and the rect at 4 through 19. The
		/// two-byte glyph follows at 20, and the size rounds up to 24, the next multiple of the
		/// largest alignment, 4.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=8, CharSet=CharSet.Unicode)]
		public struct SIMPLELPR_Element
		{
			/// <summary>
			/// R4 pins the field to a 4-byte IEEE float, the width the native confidence field must
			/// have for the following offsets to hold.
			/// </summary>
			[MarshalAs(UnmanagedType.R4)]
			public float fConfidence;
			public SIMPLELPR_Rect boundingBox;
			/// <summary>
			/// Char marshals here as the native UTF-16 glyph, two bytes wide, since the struct is
			/// Unicode; its width must match the native glyph type for the struct size to agree.
			/// </summary>
			public Char glyph;
		}

		// SIMPLELPR_ReferenceCounted_addRef
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate void SIMPLELPR_ReferenceCounted_addRef(
			IntPtr hObj);

		// SIMPLELPR_ReferenceCounted_release
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate void SIMPLELPR_ReferenceCounted_release(
			IntPtr hObj);

		// SIMPLELPR_ErrorInfo_errorCode_get
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate UInt32 SIMPLELPR_ErrorInfo_errorCode_get(
			IntPtr hErrInfo);

		// SIMPLELPR_ErrorInfo_description_get
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate IntPtr SIMPLELPR_ErrorInfo_description_get(
			IntPtr hErrInfo);

		// SIMPLELPR_Candidate_text_get
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate IntPtr SIMPLELPR_Candidate_text_get(
			IntPtr hCandidate);

		// SIMPLELPR_Candidate_country_get
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate IntPtr SIMPLELPR_Candidate_country_get(
			IntPtr hCandidate);

		// SIMPLELPR_Candidate_confidence_get
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate float SIMPLELPR_Candidate_confidence_get(
			IntPtr hCandidate);

		// SIMPLELPR_Candidate_brightBackground_get
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate int SIMPLELPR_Candidate_brightBackground_get(
			IntPtr hCandidate);

		// SIMPLELPR_Candidate_numElements_get
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate UInt32 SIMPLELPR_Candidate_numElements_get(
			IntPtr hCandidate);

		// SIMPLELPR_Candidate_element_get
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate Int32 SIMPLELPR_Candidate_element_get(
			IntPtr hCandidate, UInt32 id, [MarshalAs(UnmanagedType.Struct)] out SIMPLELPR_Element pElem);

		// SIMPLELPR_Candidates_numCandidates_get
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate UInt32 SIMPLELPR_Candidates_numCandidates_get(
			IntPtr hCandidates);

		// SIMPLELPR_Candidates_candidate_get
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate IntPtr SIMPLELPR_Candidates_candidate_get(
			IntPtr hCandidates, UInt32 id);

		// SIMPLELPR_Processor_numSupportedCountries_get
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate UInt32 SIMPLELPR_Processor_numSupportedCountries_get(
			IntPtr hProcessor);

		// SIMPLELPR_Processor_countryCode_get
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate Int32 SIMPLELPR_Processor_countryCode_get(
			IntPtr hProcessor, UInt32 id, out IntPtr ppcwsCode);

		// SIMPLELPR_Processor_countryFromIdWeight_get
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate Int32 SIMPLELPR_Processor_countryFromIdWeight_get(
			IntPtr hProcessor, UInt32 id, [MarshalAs(UnmanagedType.R4)] out float pfWeight);

		// SIMPLELPR_Processor_countryFromStringWeight_get
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate Int32 SIMPLELPR_Processor_countryFromStringWeight_get(
			IntPtr hProcessor, [MarshalAs(UnmanagedType.LPWStr)] String id, [MarshalAs(UnmanagedType.R4)] out float fWeight);

		// SIMPLELPR_Processor_countryFromIdWeight_set
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate Int32 SIMPLELPR_Processor_countryFromIdWeight_set(
			IntPtr hProcessor, UInt32 id, float fWeight);

		// SIMPLELPR_Processor_countryFromStringWeight_set
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate Int32 SIMPLELPR_Processor_countryFromStringWeight_set(
			IntPtr hProcessor, [MarshalAs(UnmanagedType.LPWStr)] String id, float fWeight);

		// SIMPLELPR_Processor_realizeCountryWeights
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate Int32 SIMPLELPR_Processor_realizeCountryWeights(
			IntPtr hProcessor);
		
		// SIMPLELPR_Processor_analyzeBuffer
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate IntPtr SIMPLELPR_Processor_analyzeBuffer(
			IntPtr hProcessor, IntPtr pcvImgData, UInt32 widthStep, UInt32 width, UInt32 height, UInt32 maxCharHeight);

		// SIMPLELPR_Processor_analyzeBuffer_C3
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate IntPtr SIMPLELPR_Processor_analyzeBuffer_C3(
			IntPtr hProcessor, IntPtr pcvImgData, UInt32 widthStep, UInt32 width, UInt32 height, UInt32 maxCharHeight, float fWeight0, float fWeight1, float fWeight2);

		// SIMPLELPR_Processor_analyzeBuffer_C4
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate IntPtr SIMPLELPR_Processor_analyzeBuffer_C4(
			IntPtr hProcessor, IntPtr pcvImgData, UInt32 widthStep, UInt32 width, UInt32 height, UInt32 maxCharHeight, float fWeight0, float fWeight1, float fWeight2);

		// SIMPLELPR_Processor_analyzeFile
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate IntPtr SIMPLELPR_Processor_analyzeFile(
			IntPtr hProcessor, [MarshalAs(UnmanagedType.LPWStr)] String pcwsImgPath, UInt32 maxCharHeight);

		// SIMPLELPR_numSupportedCountries_get
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate UInt32 SIMPLELPR_numSupportedCountries_get(
			IntPtr hEngine);
		
		// SIMPLELPR_countryCode_get
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate Int32 SIMPLELPR_countryCode_get(
			IntPtr hEngine, UInt32 id, out IntPtr ppcwsCode);
		
		// SIMPLELPR_countryFromIdWeight_get
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate Int32 SIMPLELPR_countryFromIdWeight_get(
			IntPtr hEngine, UInt32 id, [MarshalAs(UnmanagedType.R4)] out float pfWeight);

		// SIMPLELPR_countryFromStringWeight_get
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate Int32 SIMPLELPR_countryFromStringWeight_get(
			IntPtr hEngine, [MarshalAs(UnmanagedType.LPWStr)] String id, [MarshalAs(UnmanagedType.R4)] out float fWeight);
		
		// SIMPLELPR_countryFromIdWeight_set
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate Int32 SIMPLELPR_countryFromIdWeight_set(
			IntPtr hEngine, UInt32 id, float fWeight);
		
		// SIMPLELPR_countryFromStringWeight_set
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate Int32 SIMPLELPR_countryFromStringWeight_set(
			IntPtr hEngine, [MarshalAs(UnmanagedType.LPWStr)] String id, float fWeight);

		// SIMPLELPR_realizeCountryWeights
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate Int32 SIMPLELPR_realizeCountryWeights(
			IntPtr hEngine);

		// SIMPLELPR_lastError_get
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate IntPtr SIMPLELPR_lastError_get(
			IntPtr hEngine, UInt32 bClear);
		
		// SIMPLELPR_createProcessor
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate IntPtr SIMPLELPR_createProcessor(
			IntPtr hEngine);

		// SIMPLELPR_productKeyFromFile_set
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate Int32 SIMPLELPR_productKeyFromFile_set(
			IntPtr hEngine, [MarshalAs(UnmanagedType.LPWStr)] String productKeyPath);

		// SIMPLELPR_productKeyFromBuffer_set
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate Int32 SIMPLELPR_productKeyFromBuffer_set(
			IntPtr hEngine, IntPtr key, UInt32 keySize);

		// SIMPLELPR_versionNumber_get
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate Int32 SIMPLELPR_versionNumber_get(
			IntPtr hEngine, [MarshalAs(UnmanagedType.Struct)] out SIMPLELPR_VersionNumber pVersion);

		// SIMPLELPR_Setup
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate IntPtr SIMPLELPR_Setup();

		#endregion

		// dynamically loaded library
		[DllImport("kernel32.dll")]
		private extern static IntPtr LoadLibrary([In] string lpFileName); 
		/// <summary>
		/// SetDllDirectory adds the folder to the DLL search path, so libraries that the native DLL
		/// depends on and that sit beside it can be resolved while LoadLibrary runs.
		/// </summary>
		[DllImport("kernel32.dll")]
		private extern static void SetDllDirectory([In] string lpFileName); 

		/// <summary>
		/// Called only from cleanup, once per loaded handle.
		/// </summary>
		[DllImport("kernel32.dll")]
		private extern static IntPtr FreeLibrary(IntPtr library); 

		/// <summary>
		/// Export names are looked up as narrow strings, hence the Ansi marshalling of
		/// procedureName.
		/// </summary>
		[DllImport("kernel32.dll", CharSet=CharSet.Ansi)]
		private extern static IntPtr GetProcAddress(IntPtr hModule, String procedureName);

		/// <summary>
		/// Zero means no module is loaded: setup loads only while it is zero, cleanup frees only
		/// when it is not, and the addRef and release wrappers skip the call when it is zero.
		/// </summary>
		private IntPtr _hSimpleLPRNative = System.IntPtr.Zero;

		// Native method pointers.
		private SIMPLELPR_ReferenceCounted_addRef _SIMPLELPR_ReferenceCounted_addRef;
		/// <summary>
		/// Each delegate field in this block stays null until setup calls pin on it, which binds it
		/// to the export whose name equals the field's delegate type name.
		/// </summary>
		private SIMPLELPR_ReferenceCounted_release _SIMPLELPR_ReferenceCounted_release;

		private SIMPLELPR_ErrorInfo_errorCode_get _SIMPLELPR_ErrorInfo_errorCode_get;
		private SIMPLELPR_ErrorInfo_description_get _SIMPLELPR_ErrorInfo_description_get;

		private SIMPLELPR_Candidate_text_get _SIMPLELPR_Candidate_text_get;
		private SIMPLELPR_Candidate_country_get _SIMPLELPR_Candidate_country_get;
		private SIMPLELPR_Candidate_confidence_get _SIMPLELPR_Candidate_confidence_get;
		private SIMPLELPR_Candidate_brightBackground_get _SIMPLELPR_Candidate_brightBackground_get;
		private SIMPLELPR_Candidate_numElements_get _SIMPLELPR_Candidate_numElements_get;
		private SIMPLELPR_Candidate_element_get _SIMPLELPR_Candidate_element_get;

		private SIMPLELPR_Candidates_numCandidates_get _SIMPLELPR_Candidates_numCandidates_get;
		private SIMPLELPR_Candidates_candidate_get _SIMPLELPR_Candidates_candidate_get;

		private SIMPLELPR_Processor_numSupportedCountries_get _SIMPLELPR_Processor_numSupportedCountries_get;
		private SIMPLELPR_Processor_countryCode_get _SIMPLELPR_Processor_countryCode_get;
		private SIMPLELPR_Processor_countryFromIdWeight_get _SIMPLELPR_Processor_countryFromIdWeight_get;
		private SIMPLELPR_Processor_countryFromStringWeight_get _SIMPLELPR_Processor_countryFromStringWeight_get;
		private SIMPLELPR_Processor_countryFromIdWeight_set _SIMPLELPR_Processor_countryFromIdWeight_set;
		private SIMPLELPR_Processor_countryFromStringWeight_set _SIMPLELPR_Processor_countryFromStringWeight_set;
		private SIMPLELPR_Processor_realizeCountryWeights _SIMPLELPR_Processor_realizeCountryWeights;
		private SIMPLELPR_Processor_analyzeBuffer _SIMPLELPR_Processor_analyzeBuffer;
		private SIMPLELPR_Processor_analyzeBuffer_C3 _SIMPLELPR_Processor_analyzeBuffer_C3;
		private SIMPLELPR_Processor_analyzeBuffer_C4 _SIMPLELPR_Processor_analyzeBuffer_C4;
		private SIMPLELPR_Processor_analyzeFile _SIMPLELPR_Processor_analyzeFile;

		private SIMPLELPR_numSupportedCountries_get _SIMPLELPR_numSupportedCountries_get;
		private SIMPLELPR_countryCode_get _SIMPLELPR_countryCode_get;
		private SIMPLELPR_countryFromIdWeight_get _SIMPLELPR_countryFromIdWeight_get;
		private SIMPLELPR_countryFromStringWeight_get _SIMPLELPR_countryFromStringWeight_get;
		private SIMPLELPR_countryFromIdWeight_set _SIMPLELPR_countryFromIdWeight_set;
		private SIMPLELPR_countryFromStringWeight_set _SIMPLELPR_countryFromStringWeight_set;
		private SIMPLELPR_realizeCountryWeights _SIMPLELPR_realizeCountryWeights;
		private SIMPLELPR_lastError_get _SIMPLELPR_lastError_get;
		private SIMPLELPR_createProcessor _SIMPLELPR_createProcessor;
		private SIMPLELPR_productKeyFromFile_set _SIMPLELPR_productKeyFromFile_set;
		private SIMPLELPR_productKeyFromBuffer_set _SIMPLELPR_productKeyFromBuffer_set;
		private SIMPLELPR_versionNumber_get _SIMPLELPR_versionNumber_get;
		private SIMPLELPR_Setup _SIMPLELPR_Setup;
		
		// helper function for loading dlls
		private void pin<T>(ref T del) where T : class
		{
			// typeof(T).Name of a nested delegate is its bare name without the outer class, e.g.
			// "SIMPLELPR_Candidate_text_get", so each delegate type must be named exactly like the
			// export it binds to.
			Type t = typeof(T);
			// Resolves the export in the module loaded by setup; the delegate type name is the
			// only link between a field and its native function.
			IntPtr p = GetProcAddress(_hSimpleLPRNative, t.Name);
			// Wraps the raw function pointer in a delegate of type t, so the calling convention
			// and marshalling attributes declared on that delegate apply to every later call.
			System.Delegate d = Marshal.GetDelegateForFunctionPointer(p, t);
			// The delegate was built from typeof(T), so the as cast yields the T instance; the
			// class constraint is what permits as here.
			del = d as T;

			return;
		}

		// load native
		private void setup(String sNativeFolderPath)
		{
			// Makes setup a no-op when a module is already loaded, so a second call neither
			// reloads nor rebinds.
			if(_hSimpleLPRNative == System.IntPtr.Zero)
			{
				// IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one. With a folder of
				// C:\app\native, a 64-bit process therefore looks for
				// C:\app\native\x64\SimpleLPR2_native.dll.
				bool b32bits = IntPtr.Size == 4;
				String sDirPath = System.IO.Path.Combine(sNativeFolderPath, b32bits ? "x86" : "x64");
				String sFilePath = System.IO.Path.Combine(sDirPath, "SimpleLPR2_native.dll");

				// Checking for the file first lets a missing file and a file that fails to load
				// raise different messages.
				if(!System.IO.File.Exists(sFilePath))
				{
					throw new System.Exception(gcMsgNativeNotFound);
				}

				// Must come before LoadLibrary, because dependencies of the native DLL are
				// resolved during that load.
				SetDllDirectory(sDirPath);
				_hSimpleLPRNative = LoadLibrary(sFilePath);
				
				// LoadLibrary returns zero when the load fails. The file exists at this point, so
				// the message names the runtime matching the bitness chosen above.
				if(_hSimpleLPRNative == System.IntPtr.Zero)
				{
					throw new System.Exception(b32bits ? gcMsgCouldNotLoadNativex86 : gcMsgCouldNotLoadNativex64);
				}
				
				// Every export is bound eagerly here, so after a successful setup every wrapper
				// has a delegate to call; the order of these calls carries no meaning.
				pin(ref _SIMPLELPR_ReferenceCounted_addRef);
				pin(ref _SIMPLELPR_ReferenceCounted_release);

				pin(ref _SIMPLELPR_ErrorInfo_errorCode_get);
				pin(ref _SIMPLELPR_ErrorInfo_description_get);
		
				pin(ref _SIMPLELPR_Candidate_text_get);
				pin(ref _SIMPLELPR_Candidate_country_get);
				pin(ref _SIMPLELPR_Candidate_confidence_get);
				pin(ref _SIMPLELPR_Candidate_brightBackground_get);
				pin(ref _SIMPLELPR_Candidate_numElements_get);
				pin(ref _SIMPLELPR_Candidate_element_get);
		
				pin(ref _SIMPLELPR_Candidates_numCandidates_get);
				pin(ref _SIMPLELPR_Candidates_candidate_get);
		
				pin(ref _SIMPLELPR_Processor_numSupportedCountries_get);
				pin(ref _SIMPLELPR_Processor_countryCode_get);
				pin(ref _SIMPLELPR_Processor_countryFromIdWeight_get);
				pin(ref _SIMPLELPR_Processor_countryFromStringWeight_get);
				pin(ref _SIMPLELPR_Processor_countryFromIdWeight_set);
				pin(ref _SIMPLELPR_Processor_countryFromStringWeight_set);
				pin(ref _SIMPLELPR_Processor_realizeCountryWeights);
				pin(ref _SIMPLELPR_Processor_analyzeBuffer);
				pin(ref _SIMPLELPR_Processor_analyzeBuffer_C3);
				pin(ref _SIMPLELPR_Processor_analyzeBuffer_C4);
				pin(ref _SIMPLELPR_Processor_analyzeFile);
		
				pin(ref _SIMPLELPR_numSupportedCountries_get);
				pin(ref _SIMPLELPR_countryCode_get);
				pin(ref _SIMPLELPR_countryFromIdWeight_get);
				pin(ref _SIMPLELPR_countryFromStringWeight_get);
				pin(ref _SIMPLELPR_countryFromIdWeight_set);
				pin(ref _SIMPLELPR_countryFromStringWeight_set);
				pin(ref _SIMPLELPR_realizeCountryWeights);
				pin(ref _SIMPLELPR_lastError_get);
				pin(ref _SIMPLELPR_createProcessor);
				pin(ref _SIMPLELPR_productKeyFromFile_set);
				pin(ref _SIMPLELPR_productKeyFromBuffer_set);
				pin(ref _SIMPLELPR_versionNumber_get);
				pin(ref _SIMPLELPR_Setup);
			}

			return;
		}
		
		// load native (default)
		// native dll must be in a subfolder called 'native'
		private void setup()
		{
			if(_hSimpleLPRNative == System.IntPtr.Zero)
			{
				String sCodeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
				if(sCodeBase.StartsWith("file://"))
				{
					sCodeBase = new Uri(sCodeBase).LocalPath;
				}
				
				// Continuing the example, the folder is C:\app and the native path C:\app\native;
				// setup(String) then adds x86 or x64 below it.
				String sFolder = System.IO.Path.GetDirectoryName(sCodeBase);
				String sPathNative = System.IO.Path.Combine(sFolder, "native");
				setup(sPathNative);
			}
		}
		
		// free native
		private void cleanup()
		{
			// The zero check and the reset below let cleanup run more than once, from Dispose and
			// from the finalizer, while freeing the module only once.
			if(_hSimpleLPRNative != System.IntPtr.Zero)
			{
				FreeLibrary(_hSimpleLPRNative);
				_hSimpleLPRNative = System.IntPtr.Zero;
			}
		}

		// IDisposable pattern implmentation
		protected virtual void Dispose(bool disposing)
		{
			// Both the Dispose path and the finalizer path do the same thing, since the module
			// handle is the only resource this class releases.
			cleanup();

			return;
		}

		// IDisposable
		public void Dispose()
		{
			Dispose(true);
			// Once Dispose has freed the module, the finalizer is not needed, so it is taken off
			// the finalization queue.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Count of outstanding users registered through onNewRef; while it is above zero the
		/// finalizer defers unloading.
		/// </summary>
		int _cRefs = 0;

		// Constructor, loads native using default path
		public Shimmy()
		{
			_hSimpleLPRNative = System.IntPtr.Zero;
			_cRefs = 0;

			// If setup throws, the object still exists and its finalizer will run; with _cRefs at
			// 0 it calls Dispose(false), and cleanup frees the module only if LoadLibrary had
			// succeeded.
			setup();
			return;
		}

		// Constructor, custom native path
		public Shimmy(String sNativeFolderPath)
		{
			_hSimpleLPRNative = System.IntPtr.Zero;
			_cRefs = 0;

			// Same as the default constructor, except that the caller supplies the folder holding
			// the x86 and x64 subfolders.
			setup(sNativeFolderPath);
			return;
		}

		// Dtor
		~Shimmy()
		{
			// With users still registered, the object is queued for another finalization pass
			// instead of unloading. For example, with _cRefs at 2 it is re-registered, and only
			// after two onReleaseRef calls does a later pass reach Dispose(false).
			if(0 < _cRefs)
			{
				GC.ReRegisterForFinalize(this);
			}
			else
			{
				Dispose(false);
			}
			
			return;
		}

		public void onNewRef()
		{
			// Interlocked keeps increments and decrements from different threads, including the
			// finalizer thread, from losing updates to _cRefs.
			System.Threading.Interlocked.Increment(ref _cRefs);
			return;
		}

		public void onReleaseRef()
		{
			// Only decrements; the module is not freed here even when the count reaches zero,
			// which is left to Dispose or the next finalizer pass.
			System.Threading.Interlocked.Decrement(ref _cRefs);
			return;
		}

		#region "binding invoke implementation"
		public void ReferenceCounted_addRef(IntPtr hObj)
		{
			// Once cleanup has zeroed the handle, addRef and release turn into no-ops instead of
			// calling into an unloaded module, so objects released late do not reach freed code.
			if(_hSimpleLPRNative != System.IntPtr.Zero)
			{
				_SIMPLELPR_ReferenceCounted_addRef(hObj);
			}

			return;
		}

		public void ReferenceCounted_release(IntPtr hObj)
		{
			// Same guard as addRef, for the same reason.
			if(_hSimpleLPRNative != System.IntPtr.Zero)
			{
				_SIMPLELPR_ReferenceCounted_release(hObj);
			}

			return;
		}

		public UInt32 ErrorInfo_errorCode_get(IntPtr hErrInfo)
		{
			// Unlike addRef and release, this and the wrappers below call their delegate with no
			// handle check, so they need the module to be loaded.
			return _SIMPLELPR_ErrorInfo_errorCode_get(hErrInfo);
		}

		public String ErrorInfo_description_get(IntPtr hErrInfo)
		{
			IntPtr pString = _SIMPLELPR_ErrorInfo_description_get(hErrInfo);

			// PtrToStringUni copies the UTF-16 text up to its terminating null into a managed
			// string and returns null for a zero pointer; the same conversion is used for the
			// candidate text and country below.
			String sString = Marshal.PtrToStringUni(pString);
			return sString;
		}

		public String Candidate_text_get(IntPtr hCandidate)
		{
			IntPtr pString = _SIMPLELPR_Candidate_text_get(hCandidate);

			String sString = Marshal.PtrToStringUni(pString);
			return sString;
		}

		public String Candidate_country_get(IntPtr hCandidate)
		{
			IntPtr pString = _SIMPLELPR_Candidate_country_get(hCandidate);

			String sString = Marshal.PtrToStringUni(pString);
			return sString;
		}
		
		public float Candidate_confidence_get(IntPtr hCandidate)
		{
			return _SIMPLELPR_Candidate_confidence_get(hCandidate);
		}
		
		public Int32 Candidate_brightBackground_get(IntPtr hCandidate)
		{
			return _SIMPLELPR_Candidate_brightBackground_get(hCandidate);
		}
		
		public UInt32 Candidate_numElements_get(IntPtr hCandidate)
		{
			return _SIMPLELPR_Candidate_numElements_get(hCandidate);
		}

		public Int32 Candidate_element_get(IntPtr hCandidate, UInt32 id, out SIMPLELPR_Element pElem)
		{
			// The element struct is marshalled back through the out parameter and the native Int32
			// status is returned unchanged, so callers must check it before using pElem.
			return _SIMPLELPR_Candidate_element_get(hCandidate, id, out pElem);
		}

		public UInt32 Candidates_numCandidates_get(IntPtr hCandidates)
		{
			return _SIMPLELPR_Candidates_numCandidates_get(hCandidates);
		}
		
		public IntPtr Candidates_candidate_get(IntPtr hCandidates, UInt32 id)
		{
			return _SIMPLELPR_Candidates_candidate_get(hCandidates, id);
		}

		public UInt32 Processor_numSupportedCountries_get(IntPtr hProcessor)
		{
			return _SIMPLELPR_Processor_numSupportedCountries_get(hProcessor);
		}
		
		public Int32 Processor_countryCode_get(IntPtr hProcessor, UInt32 id, out String ppcwsCode)
		{
			IntPtr pString;
			// The native call writes a string pointer into pString and returns a status.
			Int32 i = _SIMPLELPR_Processor_countryCode_get(hProcessor, id, out pString);

			// The pointer is read only when the status is positive. For a status of 0 or below,
			// pString is not touched and the code comes back as null, e.g. i = 0 gives null.
			ppcwsCode = (0 < i) ? Marshal.PtrToStringUni(pString) : null;
			return i;
		}
		
		public Int32 Processor_countryFromIdWeight_get(IntPtr hProcessor, UInt32 id, out float pfWeight)
		{
			return _SIMPLELPR_Processor_countryFromIdWeight_get(hProcessor, id, out pfWeight);
		}

		/// <summary>
		/// The id string is marshalled as a null-terminated UTF-16 buffer that lasts only for the
		/// call, and the weight comes back through the out float.
		/// </summary>
		public Int32 Processor_countryFromStringWeight_get(IntPtr hProcessor, String id, out float fWeight)
		{
			return _SIMPLELPR_Processor_countryFromStringWeight_get(hProcessor, id, out fWeight);
		}
		
		public Int32 Processor_countryFromIdWeight_set(IntPtr hProcessor, UInt32 id, float fWeight)
		{
			return _SIMPLELPR_Processor_countryFromIdWeight_set(hProcessor, id, fWeight);
		}
		
		public Int32 Processor_countryFromStringWeight_set(IntPtr hProcessor, String id, float fWeight)
		{
			return _SIMPLELPR_Processor_countryFromStringWeight_set(hProcessor, id, fWeight);
		}
		
		/// <summary>
		/// Returns the native status unchanged; nothing here checks it.
		/// </summary>
		public Int32 Processor_realizeCountryWeights(IntPtr hProcessor)
		{
			return _SIMPLELPR_Processor_realizeCountryWeights(hProcessor);
		}
		
		/// <summary>
		/// The image is passed as a raw pointer, so nothing is pinned or copied here; the caller
		/// must keep the pixel buffer in place and alive until the call returns.
		/// </summary>
		public IntPtr Processor_analyzeBuffer(IntPtr hProcessor, IntPtr pcvImgData, UInt32 widthStep, UInt32 width, UInt32 height, UInt32 maxCharHeight)
		{
			return _SIMPLELPR_Processor_analyzeBuffer(hProcessor, pcvImgData, widthStep, width, height, maxCharHeight);
		}

		/// <summary>
		/// The C3 and C4 variants take the same buffer arguments plus three float weights, which
		/// are forwarded unchanged.
		/// </summary>
		public IntPtr Processor_analyzeBuffer_C3(IntPtr hProcessor, IntPtr pcvImgData, UInt32 widthStep, UInt32 width, UInt32 height, UInt32 maxCharHeight, float fWeight0, float fWeight1, float fWeight2)
		{
			return _SIMPLELPR_Processor_analyzeBuffer_C3(hProcessor, pcvImgData, widthStep, width, height, maxCharHeight, fWeight0, fWeight1, fWeight2);
		}
		
		public IntPtr Processor_analyzeBuffer_C4(IntPtr hProcessor, IntPtr pcvImgData, UInt32 widthStep, UInt32 width, UInt32 height, UInt32 maxCharHeight, float fWeight0, float fWeight1, float fWeight2)
		{
			return _SIMPLELPR_Processor_analyzeBuffer_C4(hProcessor, pcvImgData, widthStep, width, height, maxCharHeight, fWeight0, fWeight1, fWeight2);
		}

		/// <summary>
		/// The path is marshalled as a UTF-16 string, and the returned IntPtr is handed back
		/// without any zero check.
		/// </summary>
		public IntPtr Processor_analyzeFile(IntPtr hProcessor, String pcwsImgPath, UInt32 maxCharHeight)
		{
			return _SIMPLELPR_Processor_analyzeFile(hProcessor, pcwsImgPath, maxCharHeight);
		}

		public UInt32 numSupportedCountries_get(IntPtr hEngine)
		{
			return _SIMPLELPR_numSupportedCountries_get(hEngine);
		}
		
		/// <summary>
		/// Same conversion rule as Processor_countryCode_get: the string is produced only when the
		/// status is positive, and is null otherwise.
		/// </summary>
		public Int32 countryCode_get(IntPtr hEngine, UInt32 id, out String ppcwsCode)
		{
			IntPtr pString;
			Int32 i = _SIMPLELPR_countryCode_get(hEngine, id, out pString);

			ppcwsCode = (0 < i) ? Marshal.PtrToStringUni(pString) : null;
			return i;
		}
		
		public Int32 countryFromIdWeight_get(IntPtr hEngine, UInt32 id, out float pfWeight)
		{
			return _SIMPLELPR_countryFromIdWeight_get(hEngine, id, out pfWeight);
		}

		public Int32 countryFromStringWeight_get(IntPtr hEngine, String id, out float fWeight)
		{
			return _SIMPLELPR_countryFromStringWeight_get(hEngine, id, out fWeight);
		}
		
		public Int32 countryFromIdWeight_set(IntPtr hEngine, UInt32 id, float fWeight)
		{
			return _SIMPLELPR_countryFromIdWeight_set(hEngine, id, fWeight);
		}
		
		public Int32 countryFromStringWeight_set(IntPtr hEngine, String id, float fWeight)
		{
			return _SIMPLELPR_countryFromStringWeight_set(hEngine, id, fWeight);
		}
		
		public Int32 realizeCountryWeights(IntPtr hEngine)
		{
			return _SIMPLELPR_realizeCountryWeights(hEngine);
		}

		/// <summary>
		/// bClear crosses as a 32-bit integer flag and is forwarded as given.
		/// </summary>
		public IntPtr lastError_get(IntPtr hEngine, UInt32 bClear)
		{
			return _SIMPLELPR_lastError_get(hEngine, bClear);
		}
		
		/// <summary>
		/// Returns the raw native handle with no check, so a zero result reaches the caller
		/// unchanged.
		/// </summary>
		public IntPtr createProcessor(IntPtr hEngine)
		{
			return _SIMPLELPR_createProcessor(hEngine);
		}

		public Int32 productKeyFromFile_set(IntPtr hEngine, String productKeyPath)
		{
			return _SIMPLELPR_productKeyFromFile_set(hEngine, productKeyPath);
		}

		/// <summary>
		/// The caller owns the key buffer and its size; both are passed through, so the buffer must
		/// stay valid for the call.
		/// </summary>
		public Int32 productKeyFromBuffer_set(IntPtr hEngine, IntPtr key, UInt32 keySize)
		{
			return _SIMPLELPR_productKeyFromBuffer_set(hEngine, key, keySize);
		}

		public Int32 versionNumber_get(IntPtr hEngine, out SIMPLELPR_VersionNumber pVersion)
		{
			// The version struct is filled through the out parameter and the Int32 status is
			// returned unchanged.
			return _SIMPLELPR_versionNumber_get(hEngine, out pVersion);
		}

		/// <summary>
		/// The only wrapper whose native call takes no handle argument; it needs setup to have
		/// bound _SIMPLELPR_Setup first.
		/// </summary>
		public IntPtr Setup()
		{
			return _SIMPLELPR_Setup();
		}

		#endregion
	}
}
