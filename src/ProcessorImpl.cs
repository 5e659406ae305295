/*
 * Wraps a native processor handle, forwarding country-weight settings and image analysis to Shimmy
 * and turning each returned candidate collection into a managed Candidate list. Every analysis
 * overload follows one path: call a native analyze function, pass a null result to check so the
 * engine's last error is thrown, copy the results with cvt, then release the collection handle.
 * The engine wrapper supplies error reporting, and the Shimmy instance is shared with it. The
 * constructor's onNewRef is matched by one onReleaseRef in cleanup, which runs from Dispose or the
 * finalizer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace SimpleLPR2
{
    internal sealed class ProcessorImpl : IProcessor, IDisposable
    {
        private Shimmy _shimmy;
        private SimpleLPRImpl _eng;
        /// <summary>
        /// Native processor handle; IntPtr.Zero marks a wrapper that has already been cleaned up.
        /// </summary>
        private IntPtr _hProc;

        private void cleanup()
        {
            // The zero check makes cleanup idempotent: a second Dispose, or the finalizer after a
            // Dispose, skips the release, so neither the handle nor the reference count is
            // released twice.
            if (_hProc != IntPtr.Zero)
            {
                _shimmy.ReferenceCounted_release(_hProc);
                _hProc = IntPtr.Zero;
                _eng = null;
                
                _shimmy.onReleaseRef();
                _shimmy = null;
            }
        }

        public void Dispose()
        {
            cleanup();

            // The native resources are already released, so the finalizer would have nothing left
            // to do.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Native calls signal failure only through their return value, and only then is the engine
        /// asked for its last error. If no error is recorded, throwIfError returns and the caller
        /// goes on with whatever the out value holds.
        /// </summary>
        private void check(bool bResult)
        {
            if (!bResult)
            {
                _eng.throwIfError();
            }
        }

        /// <summary>
        /// Appends one Candidate per native entry to cds, in native index order, copying text,
        /// country, confidence, the background flag and every glyph element with its bounding box.
        /// The collection handle hCds stays owned by the caller, which releases it after this
        /// returns.
        /// </summary>
        private void cvt(IntPtr hCds, List<Candidate> cds)
        {
            uint numCandidates = _shimmy.Candidates_numCandidates_get(hCds);
            for (uint i = 0; i < numCandidates; ++i)
            {
                IntPtr hCandidate = _shimmy.Candidates_candidate_get(hCds, i);
                Candidate cd;
                cd.text = _shimmy.Candidate_text_get(hCandidate);
                cd.country = _shimmy.Candidate_country_get(hCandidate);
                cd.confidence = _shimmy.Candidate_confidence_get(hCandidate);
                // The native flag is numeric; any positive value counts as a bright background.
                cd.brightBackground = _shimmy.Candidate_brightBackground_get(hCandidate) > 0;
                cd.elements = new List<Element>();

                uint numElements = _shimmy.Candidate_numElements_get(hCandidate);
                for (uint j = 0; j < numElements; ++j)
                {
                    Shimmy.SIMPLELPR_Element element;
                    _shimmy.Candidate_element_get(hCandidate, j, out element);
                    Element el;
                    el.glyph = element.glyph;
                    el.confidence = element.fConfidence;
                    el.bbox = new Rectangle();
                    el.bbox.X = element.boundingBox.left;
                    el.bbox.Y = element.boundingBox.top;
                    el.bbox.Width = element.boundingBox.width;
                    el.bbox.Height = element.boundingBox.height;
                    cd.elements.Add(el);
                }

                // Each candidate handle is released once its data is copied, so the managed
                // Candidate holds nothing native.
                _shimmy.ReferenceCounted_release(hCandidate);

                cds.Add(cd);
            }
        }

        // countries
        public uint numSupportedCountries
        {
            get { return _shimmy.Processor_numSupportedCountries_get(_hProc); }
        }
        /// <summary>
        /// Every country accessor below passes the processor handle to the matching Shimmy call and
        /// treats a return code of zero or below as failure.
        /// </summary>
        public string get_countryCode(uint id)
        {
            string s;
            int rc = _shimmy.Processor_countryCode_get(_hProc, id, out s);
            check(rc > 0);
            return s;
        }
        public float get_countryWeight(uint id)
        {
            float w;
            int rc = _shimmy.Processor_countryFromIdWeight_get(_hProc, id, out w);
            check(rc > 0);
            return w;
        }
        public void set_countryWeight(uint id, float val)
        {
            int rc = _shimmy.Processor_countryFromIdWeight_set(_hProc, id, val);
            check(rc > 0);
        }
        public float get_countryWeight(string id)
        {
            float w;
            int rc = _shimmy.Processor_countryFromStringWeight_get(_hProc, id, out w);
            check(rc > 0);
            return w;
        }
        public void set_countryWeight(string id, float val)
        {
            int rc = _shimmy.Processor_countryFromStringWeight_set(_hProc, id, val);
            check(rc > 0);
        }
        public void realizeCountryWeights()
        {
            int rc = _shimmy.Processor_realizeCountryWeights(_hProc);
            check(rc > 0);
        }

        /// <summary>
        /// The Bitmap overload uses the same native call for 8bpp indexed images and passes the
        /// bitmap stride as widthStep, so widthStep is the byte distance between rows.
        /// </summary>
        public List<Candidate> analyze(IntPtr pImgData, uint widthStep, uint width, uint height, uint maxCharHeight)
        {
            List<Candidate> ret = new List<Candidate>();
            IntPtr hCds = _shimmy.Processor_analyzeBuffer(
                _hProc, pImgData, widthStep, width, height, maxCharHeight);
            check(hCds != IntPtr.Zero);
            cvt(hCds, ret);
            _shimmy.ReferenceCounted_release(hCds);

            return ret;
        }
        /// <summary>
        /// Locks the bitmap read-only and hands its pixels to the native call that matches the
        /// pixel format. The 24 and 32 bit cases pass fixed channel weights, the values analyze_C3
        /// and analyze_C4 let callers choose. Any other format, Format32bppArgb included, throws
        /// before anything is locked.
        /// </summary>
        public List<Candidate> analyze(Bitmap img, uint maxCharHeight)
        {
            List<Candidate> ret = new List<Candidate>();

            Rectangle rect = new Rectangle(0, 0, img.Width, img.Height);
            BitmapData lockData = null;
            IntPtr hCds = IntPtr.Zero;
            switch (img.PixelFormat)
            {
            case PixelFormat.Format32bppRgb:
                lockData = img.LockBits(rect, ImageLockMode.ReadOnly, img.PixelFormat);
                hCds = _shimmy.Processor_analyzeBuffer_C4(_hProc, lockData.Scan0, (uint)lockData.Stride, (uint)img.Width, (uint)img.Height, maxCharHeight, 0.114f, 0.587f, 0.299f);
                break;
            case PixelFormat.Format24bppRgb:
                lockData = img.LockBits(rect, ImageLockMode.ReadOnly, img.PixelFormat);
                hCds = _shimmy.Processor_analyzeBuffer_C3(_hProc, lockData.Scan0, (uint)lockData.Stride, (uint)img.Width, (uint)img.Height, maxCharHeight, 0.114f, 0.587f, 0.299f);
                break;
            case PixelFormat.Format8bppIndexed:
                lockData = img.LockBits(rect, ImageLockMode.ReadOnly, img.PixelFormat);
                hCds = _shimmy.Processor_analyzeBuffer(_hProc, lockData.Scan0, (uint)lockData.Stride, (uint)img.Width, (uint)img.Height, maxCharHeight);
                break;
            default:
                throw new Exception(String.Format("Unsupported pixel format: {0}", img.PixelFormat.ToString()));
            }
            // Unlocking comes before check, so a native failure throws only after the bitmap is
            // released.
            img.UnlockBits(lockData);
            check(hCds != IntPtr.Zero);
            cvt(hCds, ret);
            _shimmy.ReferenceCounted_release(hCds);

            return ret;
        }
        /// <summary>
        /// Three-channel form of analyze with caller-chosen channel weights, passed to native in
        /// the given order; analyze(Bitmap) uses this path for 24bpp images.
        /// </summary>
        public List<Candidate> analyze_C3(IntPtr pImgData, uint widthStep, uint width, uint height, uint maxCharHeight, float fWeight0, float fWeight1, float fWeight2)
        {
            List<Candidate> ret = new List<Candidate>();
            IntPtr hCds = _shimmy.Processor_analyzeBuffer_C3(
                _hProc, pImgData, widthStep, width, height, maxCharHeight, fWeight0, fWeight1, fWeight2);
            check(hCds != IntPtr.Zero);
            cvt(hCds, ret);
            _shimmy.ReferenceCounted_release(hCds);

            return ret;
        }
        /// <summary>
        /// Four-channel form of analyze_C3; analyze(Bitmap) uses this path for 32bpp RGB images.
        /// </summary>
        public List<Candidate> analyze_C4(IntPtr pImgData, uint widthStep, uint width, uint height, uint maxCharHeight, float fWeight0, float fWeight1, float fWeight2)
        {
            List<Candidate> ret = new List<Candidate>();
            IntPtr hCds = _shimmy.Processor_analyzeBuffer_C4(
                _hProc, pImgData, widthStep, width, height, maxCharHeight, fWeight0, fWeight1, fWeight2);
            check(hCds != IntPtr.Zero);
            cvt(hCds, ret);
            _shimmy.ReferenceCounted_release(hCds);

            return ret;
        }
        public List<Candidate> analyze(string imgPath, uint maxCharHeight)
        {
            List<Candidate> ret = new List<Candidate>();

            // Only the path string crosses to native code, which opens the file itself.
            IntPtr hCds = _shimmy.Processor_analyzeFile(_hProc, imgPath, maxCharHeight);
            check(hCds != IntPtr.Zero);
            cvt(hCds, ret);
            _shimmy.ReferenceCounted_release(hCds);

            return ret;
        }

        // ctor
        public ProcessorImpl(SimpleLPRImpl engine, Shimmy shimmy, IntPtr hProc)
        {
            // The engine is kept so that check can raise errors through its throwIfError.
            _eng = engine;
            _shimmy = shimmy;
            _hProc = hProc;

            // One reference per live processor wrapper, matched by the onReleaseRef in cleanup.
            _shimmy.onNewRef();
        }

        // dtor
        ~ProcessorImpl()
        {
            // Reached only when Dispose was not called, since Dispose suppresses finalization.
            cleanup();
        }
    }
}
