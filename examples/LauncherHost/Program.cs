/*
 * Example host: does a host program's part at start-up and no more. It calls the start-up gate
 * first; the gate returns only while the launcher's mutex exists, else it ends this process.
 */
using System;

namespace LauncherHost
{
    class Program
    {
        static void Main()
        {
            Launcherlib.MainEmuF.EntryProc();
            Console.WriteLine("El host continua.");
        }
    }
}
