/*
 * Sets up the recognition engine, prints its four-part version, then uses one processor to read
 * plates from each image path given on the command line. For every path it prints each candidate's
 * text, country, confidence and background flag, followed by each glyph with its confidence and
 * bounding box. A failure on one file is reported, and the remaining paths are still processed.
 */
using System;
using System.Collections.Generic;
using SimpleLPR2;

namespace Example
{
    /// <summary>
    /// Reads the plates in each image file named on the command line.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            using (ISimpleLPR lpr = SimpleLPR.Setup())
            {
                VersionNumber vn = lpr.versionNumber;
                Console.WriteLine("Engine version {0}.{1}.{2}.{3}", vn.A, vn.B, vn.C, vn.D);

                // The processor is created from the engine and disposed before it, because the
                // using blocks are nested.
                using (IProcessor proc = lpr.createProcessor())
                {
                    foreach (string path in args)
                    {
                        Console.WriteLine("{0}:", path);
                        try
                        {
                            // The second argument bounds the character height in pixels; in the
                            // tests, 20 finds nothing in 48-pixel lettering, while 200 reads it.
                            List<Candidate> cds = proc.analyze(path, 200);
                            foreach (Candidate cd in cds)
                            {
                                Console.WriteLine("  {0}  country '{1}'  confidence {2:0.00}  brightBackground {3}",
                                                  cd.text, cd.country, cd.confidence, cd.brightBackground);
                                foreach (Element el in cd.elements)
                                {
                                    Console.WriteLine("    {0}  {1:0.00}  x {2} y {3} w {4} h {5}",
                                                      el.glyph, el.confidence, el.bbox.X, el.bbox.Y, el.bbox.Width, el.bbox.Height);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The catch sits inside the loop, so a missing or unreadable file only
                            // skips that path.
                            Console.WriteLine("  error: {0}", ex.Message);
                        }
                    }
                }
            }
        }
    }
}
