/*
 * Stand-in for the launcher program (Launcher.exe), which is not part of this project. It only
 * shows that the start-up gate started it: one line with its working folder, nothing more.
 */
using System;
using System.IO;

namespace Launcher
{
    class Program
    {
        static void Main()
        {
            Console.WriteLine("Launcher iniciado en " + Directory.GetCurrentDirectory());
        }
    }
}
