/*
 * Tests the wrapper end to end on synthetic images drawn with System.Drawing. Each test instance
 * gets its own temporary folder, created in the constructor and removed with its contents in
 * Dispose. The helpers draw black-on-white plates, save them to that folder, turn them into padded
 * grey buffers, and pin those buffers for the pointer-based analyze overloads. The tests cover
 * locating the native library, engine versus processor country weights, input from files, bitmaps
 * and raw buffers, refused product keys, and the COM layer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using SimpleLPR2;
using Xunit;

namespace SimpleLPR2.Tests
{
    public sealed class SimpleLPR2Tests : IDisposable
    {
        private const uint MaxCharHeight = 200;
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so instances running in parallel
        /// never share a folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "SimpleLPR2Tests-" + Guid.NewGuid().ToString("N"));

        public SimpleLPR2Tests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        // Dark letters on white, one plate for each (text, x, y).
        private static Bitmap Draw(PixelFormat format, int width, int height, params object[] plates)
        {
            // The plates array is read three values at a time as text, x and y, so the elements
            // must be a boxed string followed by two boxed ints.
            Bitmap bmp = new Bitmap(width, height, format);
            using (Graphics g = Graphics.FromImage(bmp))
            using (Font font = new Font("DejaVu Sans", 48, FontStyle.Bold, GraphicsUnit.Pixel))
            {
                g.Clear(Color.White);
                for (int i = 0; i < plates.Length; i += 3)
                {
                    g.DrawString((string)plates[i], font, Brushes.Black, (int)plates[i + 1], (int)plates[i + 2]);
                }
            }
            return bmp;
        }

        private static Bitmap Plate(string text, PixelFormat format = PixelFormat.Format24bppRgb)
        {
            // A 360 by 120 image with the text's top-left corner at (20, 30).
            return Draw(format, 360, 120, text, 20, 30);
        }

        // Saves and disposes the bitmap.
        private string Save(Bitmap bmp, string name, ImageFormat format)
        {
            string path = Path.Combine(_dir, name);
            // The using block disposes the bitmap even if Save throws.
            using (bmp)
            {
                bmp.Save(path, format);
            }
            return path;
        }

        // The bitmap's pixels as grey bytes, rows widthStep bytes apart.
        private static byte[] Grey(Bitmap bmp, int widthStep)
        {
            // Each row is widthStep bytes long, and the bytes past the image width stay zero as
            // padding; with width 360 and step 373, row y starts at byte 373·y.
            byte[] grey = new byte[widthStep * bmp.Height];
            for (int y = 0; y < bmp.Height; ++y)
            {
                for (int x = 0; x < bmp.Width; ++x)
                {
                    // Black text on white has equal colour channels, so green alone gives the grey
                    // level.
                    grey[y * widthStep + x] = (byte)bmp.GetPixel(x, y).G;
                }
            }
            return grey;
        }

        private static List<Candidate> AnalyzePinned(byte[] data, Func<IntPtr, List<Candidate>> analyze)
        {
            // Pinning keeps the array from moving while native code reads it through the pointer,
            // and the finally block frees the pin even if analyze throws.
            GCHandle pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                return analyze(pin.AddrOfPinnedObject());
            }
            finally
            {
                pin.Free();
            }
        }

        private static string Texts(List<Candidate> cds)
        {
            // Texts are joined in candidate order, so assertions on this string also check the
            // order of the plates.
            return string.Join(",", cds.ConvertAll(cd => cd.text));
        }

        [Fact]
        public void SetupFindsTheEngineInTheDefaultOrAGivenFolder()
        {
            // The default lookup and an explicit "native" folder under the base directory must
            // load engines that report the same version.
            using (ISimpleLPR lpr = SimpleLPR.Setup())
            using (ISimpleLPR lpr2 = SimpleLPR.Setup(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "native")))
            {
                Assert.Equal(lpr.versionNumber, lpr2.versionNumber);
                Assert.True(lpr.versionNumber.A > 0);
            }

            // The empty temporary folder has no native library, so Setup must fail with a message
            // that starts with the not-found text.
            Exception ex = Assert.Throws<Exception>(() => SimpleLPR.Setup(_dir));
            Assert.StartsWith("SimpleLPR2_native.dll not found.", ex.Message);
        }

        [Fact]
        public void EngineCountryWeightsAreSetByCodeAndReadByIndex()
        {
            using (ISimpleLPR lpr = SimpleLPR.Setup())
            {
                // The weight is set by country code and read back by index; index 0 is untouched
                // and stays at 1.
                string code = lpr.get_countryCode(1);
                lpr.set_countryWeight(code, 3.5f);
                Assert.Equal(3.5f, lpr.get_countryWeight(1));
                Assert.Equal(1f, lpr.get_countryWeight(0));

                // An unknown code must appear quoted in the error, and an index equal to
                // numSupportedCountries, the first one out of range, must appear in its error.
                Assert.Contains("'ZZ'", Assert.Throws<Exception>(() => lpr.set_countryWeight("ZZ", 1f)).Message);
                uint past = lpr.numSupportedCountries;
                Assert.Contains(past.ToString(), Assert.Throws<Exception>(() => lpr.get_countryWeight(past)).Message);
                Assert.Contains(past.ToString(), Assert.Throws<Exception>(() => lpr.get_countryCode(past)).Message);
            }
        }

        [Fact]
        public void ProcessorKeepsItsOwnWeightsAndOutlivesTheEngine()
        {
            string path = Save(Plate("AB12CDE"), "plate.png", ImageFormat.Png);
            // The engine is outside a using block because it is disposed in the middle of the
            // test.
            ISimpleLPR lpr = SimpleLPR.Setup();
            using (IProcessor proc = lpr.createProcessor())
            {
                string code = proc.get_countryCode(2);
                // Setting the processor's weight by index leaves the engine's weight for the same
                // code at 1, and until realizeCountryWeights runs the reported country is still
                // the one at index 0.
                proc.set_countryWeight(2, 5f);
                Assert.Equal(1f, lpr.get_countryWeight(code));
                Assert.Equal(lpr.get_countryCode(0), proc.analyze(path, MaxCharHeight)[0].country);

                proc.realizeCountryWeights();
                // Disposing the engine and forcing collection and finalizers shows the processor
                // still analyzes with its own realized weights afterwards.
                lpr.Dispose();
                GC.Collect();
                GC.WaitForPendingFinalizers();

                List<Candidate> cds = proc.analyze(path, MaxCharHeight);
                Assert.Equal("AB12CDE", Texts(cds));
                Assert.Equal(code, cds[0].country);
                Assert.Equal(5f, proc.get_countryWeight(code));
            }
        }

        [Fact]
        public void AnalyzeFileReadsEachPlateWithItsGlyphs()
        {
            // The two plates sit at (40, 50) and (300, 250) in a 700 by 400 image, and they are
            // expected in that order.
            string path = Save(Draw(PixelFormat.Format24bppRgb, 700, 400, "AB12CDE", 40, 50, "KM47XYT", 300, 250), "two.png", ImageFormat.Png);

            using (ISimpleLPR lpr = SimpleLPR.Setup())
            using (IProcessor proc = lpr.createProcessor())
            {
                List<Candidate> cds = proc.analyze(path, MaxCharHeight);
                Assert.Equal("AB12CDE,KM47XYT", Texts(cds));
                foreach (Candidate cd in cds)
                {
                    Assert.True(cd.brightBackground);
                    Assert.InRange(cd.confidence, 0.5f, 1f);
                    // There is one element per character, in text order: each box lies inside the
                    // image, has a height of 20 to 60 for the 48-pixel font, and starts strictly
                    // right of the one before it.
                    Assert.Equal(cd.text.Length, cd.elements.Count);
                    for (int i = 0; i < cd.elements.Count; ++i)
                    {
                        Element el = cd.elements[i];
                        Assert.Equal(cd.text[i], el.glyph);
                        Assert.True(new Rectangle(0, 0, 700, 400).Contains(el.bbox));
                        Assert.InRange(el.bbox.Height, 20, 60);
                        if (i > 0)
                        {
                            Assert.True(cd.elements[i - 1].bbox.X < el.bbox.X);
                        }
                    }
                }

                // A height limit of 20 is below the drawn letters, so no candidate is found.
                Assert.Empty(proc.analyze(path, 20));

                string missing = Path.Combine(_dir, "missing.png");
                // A missing file and a file with text in place of image data both throw, and the
                // message names the path.
                Assert.Contains(missing, Assert.Throws<Exception>(() => proc.analyze(missing, MaxCharHeight)).Message);
                string notImage = Path.Combine(_dir, "notimage.png");
                File.WriteAllText(notImage, "not an image");
                Assert.Contains(notImage, Assert.Throws<Exception>(() => proc.analyze(notImage, MaxCharHeight)).Message);
            }
        }

        [Fact]
        public void AnalyzeBitmapReadsEachSupportedPixelFormat()
        {
            using (ISimpleLPR lpr = SimpleLPR.Setup())
            using (IProcessor proc = lpr.createProcessor())
            using (Bitmap rgb24 = Plate("KM47XYT"))
            using (Bitmap rgb32 = Plate("KM47XYT", PixelFormat.Format32bppRgb))
            using (Bitmap argb = Plate("KM47XYT", PixelFormat.Format32bppArgb))
            using (Bitmap indexed = new Bitmap(rgb24.Width, rgb24.Height, PixelFormat.Format8bppIndexed))
            {
                // The palette maps index i to grey (i, i, i), so grey bytes written as indices
                // show the same levels.
                ColorPalette palette = indexed.Palette;
                for (int i = 0; i < 256; ++i)
                {
                    palette.Entries[i] = Color.FromArgb(i, i, i);
                }
                indexed.Palette = palette;
                BitmapData data = indexed.LockBits(new Rectangle(0, 0, indexed.Width, indexed.Height), ImageLockMode.WriteOnly, indexed.PixelFormat);
                // The grey buffer is built with the locked stride, so its length equals Stride
                // times Height, exactly the number of bytes copied.
                Marshal.Copy(Grey(rgb24, data.Stride), 0, data.Scan0, data.Stride * indexed.Height);
                indexed.UnlockBits(data);

                Assert.Equal("KM47XYT", Texts(proc.analyze(rgb24, MaxCharHeight)));
                Assert.Equal("KM47XYT", Texts(proc.analyze(rgb32, MaxCharHeight)));
                Assert.Equal("KM47XYT", Texts(proc.analyze(indexed, MaxCharHeight)));

                // 32bppRgb is read while 32bppArgb is refused with this exact message.
                Exception ex = Assert.Throws<Exception>(() => proc.analyze(argb, MaxCharHeight));
                Assert.Equal("Unsupported pixel format: Format32bppArgb", ex.Message);

                // Dense bold letters cover about half of their own box: the background is judged around it.
                using (Bitmap dense = Plate("HR58PLN"))
                {
                    Assert.True(proc.analyze(dense, MaxCharHeight)[0].brightBackground);
                    // Inverting every pixel gives light letters on a dark background; the text
                    // must still be read, and brightBackground turns false.
                    for (int y = 0; y < dense.Height; ++y)
                    {
                        for (int x = 0; x < dense.Width; ++x)
                        {
                            Color c = dense.GetPixel(x, y);
                            dense.SetPixel(x, y, Color.FromArgb(255 - c.R, 255 - c.G, 255 - c.B));
                        }
                    }
                    List<Candidate> cds = proc.analyze(dense, MaxCharHeight);
                    Assert.Equal("HR58PLN", Texts(cds));
                    Assert.False(cds[0].brightBackground);
                }
            }
        }

        [Fact]
        public void AnalyzeBuffersHonourStrideAndChannelWeights()
        {
            using (ISimpleLPR lpr = SimpleLPR.Setup())
            using (IProcessor proc = lpr.createProcessor())
            using (Bitmap bmp = Plate("AB12CDE"))
            {
                // A stride 13 bytes wider than the width (373 for width 360) pads every row, so
                // reading only works if the step argument is honoured.
                uint w = (uint)bmp.Width, h = (uint)bmp.Height, step = w + 13;
                byte[] grey = Grey(bmp, (int)step);
                Assert.Equal("AB12CDE", Texts(AnalyzePinned(grey, p => proc.analyze(p, step, w, h, MaxCharHeight))));

                // The plate lies in channel 1 alone; channels 0 and 2 are white.
                byte[] c3 = new byte[w * 3 * h];
                byte[] c4 = new byte[w * 4 * h];
                for (int i = 0; i < w * h; ++i)
                {
                    // i / w is the row and i % w the column in the padded grey buffer; i = 365
                    // gives row 1, column 5, byte 373 + 5 = 378.
                    byte g = grey[(i / w) * step + i % w];
                    // Channels 0 and 2 are set to white in both layouts, and so is channel 3 of
                    // the four-channel layout.
                    c3[i * 3] = c3[i * 3 + 2] = c4[i * 4] = c4[i * 4 + 2] = c4[i * 4 + 3] = 255;
                    c3[i * 3 + 1] = c4[i * 4 + 1] = g;
                }
                // Weights 0, 1, 0 select channel 1, which holds the plate; weighting only a white
                // channel finds nothing in either layout.
                Assert.Equal("AB12CDE", Texts(AnalyzePinned(c3, p => proc.analyze_C3(p, w * 3, w, h, MaxCharHeight, 0f, 1f, 0f))));
                Assert.Empty(AnalyzePinned(c3, p => proc.analyze_C3(p, w * 3, w, h, MaxCharHeight, 1f, 0f, 0f)));
                Assert.Equal("AB12CDE", Texts(AnalyzePinned(c4, p => proc.analyze_C4(p, w * 4, w, h, MaxCharHeight, 0f, 1f, 0f))));
                Assert.Empty(AnalyzePinned(c4, p => proc.analyze_C4(p, w * 4, w, h, MaxCharHeight, 0f, 0f, 1f)));
            }
        }

        [Fact]
        public void ProductKeysAreRefused()
        {
            string key = Path.Combine(_dir, "key.xml");
            // Both a key file and a three-byte key must be rejected with "refused" in the message.
            File.WriteAllText(key, "<key/>");
            using (ISimpleLPR lpr = SimpleLPR.Setup())
            {
                Assert.Contains("refused", Assert.Throws<Exception>(() => lpr.set_productKey(key)).Message);
                Assert.Contains("refused", Assert.Throws<Exception>(() => lpr.set_productKey(new byte[] { 1, 2, 3 })).Message);
            }
        }

        [Fact]
        public void ComLayerReadsAPlate()
        {
            // The plate is saved as JPEG, so the COM path also reads a lossy file.
            string path = Save(Plate("KM47XYT"), "plate.jpg", ImageFormat.Jpeg);
            using (ISimpleLPR lpr = SimpleLPR.Setup())
            using (COM.SimpleLPR com = new COM.SimpleLPR())
            using (COM.IProcessor proc = com.createProcessor())
            {
                VersionNumber vn = lpr.versionNumber;
                COM.IVersionNumber cvn = com.versionNumber;
                // The COM object must report the same four version parts and the same first
                // country code as the native engine.
                Assert.Equal(new[] { vn.A, vn.B, vn.C, vn.D }, new[] { cvn.A, cvn.B, cvn.C, cvn.D });
                Assert.Equal(lpr.get_countryCode(0), com.get_countryCode(0));

                // The COM analyze takes the height as an int, returns exactly one candidate, and
                // gives seven elements whose glyphs match the text in order.
                COM.ICandidates cds = proc.analyze(path, (int)MaxCharHeight);
                Assert.Equal(1, cds.numCandidates);
                COM.ICandidate cd = cds.get_candidate(0);
                Assert.Equal("KM47XYT", cd.text);
                Assert.Equal(7, cd.elements.numElements);
                for (int i = 0; i < 7; ++i)
                {
                    Assert.Equal("KM47XYT"[i], cd.elements.get_element(i).glyph);
                }
            }
        }
    }
}
