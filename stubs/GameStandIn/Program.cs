// Game stand-in (stub): the game itself is a host program and isn't rebuilt. It prints the arguments
// that "Jogar" passed and writes them, one a line, to args.txt beside itself.
using System;
using System.IO;

internal static class Program
{
    private static void Main(string[] args)
    {
        Console.WriteLine("TantraEternal (stand-in): " + string.Join(" | ", args));
        File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "args.txt"), args);
    }
}
