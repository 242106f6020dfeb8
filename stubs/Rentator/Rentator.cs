// Stand-in for the management program Rentator.exe (and C:\Coge07\Rentator10.exe), which is not
// in this repository. It only records how it was started: its arguments and working folder, as
// one line appended to Rentator.log beside it; then it exits.
using System;
using System.IO;

namespace Rentator
{
    internal static class Avvio
    {
        private static void Main(string[] argomenti)
        {
            string registro = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Rentator.log");
            File.AppendAllText(registro, string.Join(" ", argomenti) + "\t" + Environment.CurrentDirectory + Environment.NewLine);
        }
    }
}
