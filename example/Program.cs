using System;
using Obneza;

// Calls each job of Utility: Example.exe text url query postUrl json
static class Program
{
    static void Main(string[] args)
    {
        Console.WriteLine("FreeMem2048: " + Utility.FreeMem2048());
        Utility.InitJavaPath();
        Console.WriteLine("javaPath: " + Obneza.Properties.Settings.Default.javaPath);
        Console.WriteLine("B64En: " + Utility.B64En(args[0]));
        Console.WriteLine("HttpGet: " + Utility.HttpGet(args[1], args[2]));
        Console.WriteLine("PostJson: " + Utility.PostJson(args[3], args[4]));
    }
}
