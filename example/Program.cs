using System;
using System.Text;
using Valsalor.Library.Tools;

namespace Valsalor.Library.Tools.Example
{
    /// <summary>
    /// Prints the encoding that EncodingTools finds for each file named on the command line.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            foreach (string path in args)
            {
                Encoding encoding = EncodingTools.DetectEncoding(path);
                Console.WriteLine($"{path}: {encoding.WebName} (code page {encoding.CodePage})");
            }
        }
    }
}
