// Stand-in for the host's feature tool, started as
//   FeatureDetect2.unt -if <png> -ols <folder> -iw <width> -ih <height> -iib RGB -iob RGB
// It finds no features: it writes <folder>/<png name>.smpt holding the width, the height and the
// input's bytes, and exits 0; with a missing input it exits 1.
using System;
using System.Collections.Generic;
using System.IO;

namespace FeatureDetect2
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                options[args[i]] = args[i + 1];
            }
            string input = options["-if"];
            if (!File.Exists(input))
            {
                Console.Error.WriteLine("Input file not found: " + input);
                return 1;
            }
            string output = Path.Combine(options["-ols"], Path.GetFileNameWithoutExtension(input) + ".smpt");
            using (var writer = new BinaryWriter(File.Create(output)))
            {
                writer.Write(uint.Parse(options["-iw"]));
                writer.Write(uint.Parse(options["-ih"]));
                writer.Write(File.ReadAllBytes(input));
            }
            return 0;
        }
    }
}
