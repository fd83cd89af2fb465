/*
 * Captures the desktop and searches it for the picture named on the command line, printing each
 * hit's location and accuracy. It exits with 2 for wrong arguments, 1 when nothing is found and 0
 * otherwise.
 */
using System;
using System.Collections;
using System.Drawing;
using psClick;

namespace Example
{
    /// <summary>
    /// Takes the desktop and looks for the picture given on the command line in it.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: mono Example.exe <picture>");
                return 2;
            }
            using (Bitmap desktop = Imaging.GetImageDesktop())
            using (Bitmap file = new Bitmap(args[0]))
            using (Bitmap picture = new Bitmap(file))
            {
                // The picture was copied through new Bitmap(Image), which gives 32-bit ARGB like
                // the desktop capture. FindBitmap answers null when the two formats differ.
                var results = FindImage.FindBitmap(picture, desktop, 0, 100, 0, 0, -1);
                if (results == null || results.Count == 0)
                {
                    Console.WriteLine("Not found");
                    return 1;
                }
                foreach (Hashtable result in results)
                    Console.WriteLine("Location {0}, Accuracy {1}", result["Location"], result["Accuracy"]);
                return 0;
            }
        }
    }
}
