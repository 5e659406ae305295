/*
 * Owns the native engine handle and its Shimmy instance, forwarding country weights, product keys
 * and version queries to native calls and creating processors that share the same Shimmy. A failed
 * call is detected by its return value and turned into an exception through throwIfError, which
 * reads the engine's last error. Each wrapper's onNewRef is paired with one onReleaseRef in
 * cleanup.
 */
using System;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace SimpleLPR2
{
    internal sealed class SimpleLPRImpl : ISimpleLPR, IDisposable
    {
        private Shimmy _shimmy;
        private IntPtr _hEng;

        private void cleanup()
        {
            // The zero-handle guard lets cleanup be reached twice, from Dispose and then the
            // finalizer, without a double release.
            if (_hEng != IntPtr.Zero)
            {
                _shimmy.ReferenceCounted_release(_hEng);
                _hEng = IntPtr.Zero;

                _shimmy.onReleaseRef();
                _shimmy = null;
            }
        }

        public void Dispose()
        {
            cleanup();

            GC.SuppressFinalize(this);
        }

        // ctor
        public SimpleLPRImpl()
        {
            // Each engine builds its own Shimmy; processors reuse the engine's instance rather
            // than creating one.
            _shimmy = new Shimmy();

            _hEng = _shimmy.Setup();
            // onNewRef runs only after this check, so a failed setup throws without taking a
            // reference.
            if (_hEng == IntPtr.Zero)
            {
                throw new Exception("Unable to create engine");
            }

            _shimmy.onNewRef();
        }

        // ctor
        public SimpleLPRImpl(string sNativeFolderPath)
        {
            // Same sequence as the parameterless constructor, except Shimmy is built from
            // sNativeFolderPath.
            _shimmy = new Shimmy(sNativeFolderPath);

            _hEng = _shimmy.Setup();
            if (_hEng == IntPtr.Zero)
            {
                throw new Exception("Unable to create engine");
            }

            _shimmy.onNewRef();
        }

        // dtor
        ~SimpleLPRImpl()
        {
            cleanup();
        }

        /// <summary>
        /// Copies the error description, releases the error handle and only then throws, so the
        /// throw does not leak the handle. Returns quietly when no error is recorded.
        /// </summary>
        public void throwIfError()
        {
            IntPtr hErr = _shimmy.lastError_get(_hEng, 1);
            if (hErr != IntPtr.Zero)
            {
                string msg = _shimmy.ErrorInfo_description_get(hErr);
                Exception ex = new Exception(msg);
                _shimmy.ReferenceCounted_release(hErr);
                throw ex;
            }
        }

        private void check(bool bResult)
        {
            if (!bResult)
            {
                throwIfError();
            }
        }

        public uint numSupportedCountries
        {
            get { return _shimmy.numSupportedCountries_get(_hEng); }
        }
        public string get_countryCode(uint id)
        {
            string s;
            int rc = _shimmy.countryCode_get(_hEng, id, out s);
            check(rc > 0);
            return s;
        }
        public float get_countryWeight(uint id)
        {
            float w;
            int rc = _shimmy.countryFromIdWeight_get(_hEng, id, out w);
            check(rc > 0);
            return w;
        }
        public void set_countryWeight(uint id, float val)
        {
            int rc = _shimmy.countryFromIdWeight_set(_hEng, id, val);
            check(rc > 0);
        }
        public float get_countryWeight(string id)
        {
            float w;
            int rc = _shimmy.countryFromStringWeight_get(_hEng, id, out w);
            check(rc > 0);
            return w;
        }
        public void set_countryWeight(string id, float val)
        {
            int rc = _shimmy.countryFromStringWeight_set(_hEng, id, val);
            check(rc > 0);
        }
        public void realizeCountryWeights()
        {
            int rc = _shimmy.realizeCountryWeights(_hEng);
            check(rc > 0);
        }

        public IProcessor createProcessor()
        {
            IProcessor ret = null;

            IntPtr hProc = _shimmy.createProcessor(_hEng);
            check(hProc != IntPtr.Zero);

            // The new processor keeps this engine for error reporting and shares _shimmy, adding
            // its own reference.
            ret = new ProcessorImpl(this, _shimmy, hProc);
            return ret;
        }

        public void set_productKey(string productKeyPath)
        {
            int rc = _shimmy.productKeyFromFile_set(_hEng, productKeyPath);
            check(rc > 0);
        }
        public void set_productKey(byte[] productKey)
        {
            // Pinning keeps the array at a fixed address while native code reads it; the pin is
            // freed before check, so a failure exception does not leave the array pinned.
            GCHandle pin = GCHandle.Alloc(productKey, GCHandleType.Pinned);
            int rc = _shimmy.productKeyFromBuffer_set(_hEng, pin.AddrOfPinnedObject(), (uint)productKey.GetLength(0));
            pin.Free();
            check(rc > 0);
        }

        public VersionNumber versionNumber
        {
            get
            {
                Shimmy.SIMPLELPR_VersionNumber vn;
                int rc = _shimmy.versionNumber_get(_hEng, out vn);
                check(rc > 0);

                VersionNumber ret;
                // The native components are cast to int one by one.
                ret.A = (int)vn.A;
                ret.B = (int)vn.B;
                ret.C = (int)vn.C;
                ret.D = (int)vn.D;

                return ret;
            }
        }
    }
}
