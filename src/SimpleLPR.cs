/*
 * Static entry point whose Setup overloads create the engine, optionally from a native folder
 * path; the private constructor prevents instances.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace SimpleLPR2
{
    [ComVisible(false)]
    public sealed class SimpleLPR
    {
        private SimpleLPR() { }
        public static ISimpleLPR Setup()
        {
            return new SimpleLPRImpl();
        }
        public static ISimpleLPR Setup(string sNativeFolderPath)
        {
            return new SimpleLPRImpl(sNativeFolderPath);
        }
    }
}
