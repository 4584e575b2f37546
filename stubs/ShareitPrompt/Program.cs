// Stand-in for the prompt program that the updater starts after a verified download; the real one
// can't be had. It is also the one short example of UpdateModel's external methods.
using IxmeRix.Models;
using System;

namespace ShareitPrompt
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (Array.IndexOf(args, "-update") < 0)
            {
                // What the main program does to update in the background.
                UpdateModel.RunUpdaterInstance(true, true);
                return;
            }

            Version version;
            if (!UpdateModel.IsUpdatePackageAvailable(out version))
            {
                Console.WriteLine("No update package is available.");
                return;
            }

            Console.Write("SHAREit {0} is ready. Install it now? (y/n) ", version);
            string answer = Console.ReadLine();
            if (answer != null && answer.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase))
            {
                UpdateModel.InstallUpdaterPackage(false);
            }
        }
    }
}
