// Stand-in for EasyRoll, the module configuration tool that ConveyMaintenance starts when a module
// is double-clicked, with the module's IP as its argument. It only reports the IP it was given: on
// its output and in <temp>/EasyRoll.txt.
using System;
using System.IO;

namespace EasyRoll
{
    static class Program
    {
        static void Main(string[] args)
        {
            string ip = args.Length > 0 ? args[0] : "";
            Console.WriteLine("EasyRoll stand-in started for " + ip);
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "EasyRoll.txt"), ip + Environment.NewLine);
        }
    }
}
