// Test package: a tiny managed exe that stands for SHAREitSetup.exe and records its arguments
// in the folder that the environment variable Temp names.
using System;
using System.IO;
using System.Reflection;

[assembly: AssemblyProduct("SHAREit")]
[assembly: AssemblyCompany("EVRITRA")]
[assembly: AssemblyFileVersion("2.0.0.0")]

static class Package
{
    static void Main(string[] args)
    {
        File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("Temp"), "arguments.txt"), string.Join(" ", args));
    }
}
