// Plays the host's part: reads one request a line from standard input, hands each to
// one MatrixDotNetPlugin, and prints the return code and outdata on one line.
using System;

namespace TelviRio.MatrixDotNetPluginManager.Examples
{
    internal static class Program
    {
        private static void Main()
        {
            Environment.CurrentDirectory = AppContext.BaseDirectory;
            var plugin = new MatrixDotNetPlugin();
            string indata;
            while ((indata = Console.ReadLine()) != null)
            {
                string outdata;
                int code = plugin.CallDotNetPlugin(indata, out outdata);
                Console.WriteLine("{0} {1}", code, outdata);
            }
        }
    }
}
