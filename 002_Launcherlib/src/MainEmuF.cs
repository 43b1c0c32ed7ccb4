/*
 * Starts Launcher.exe from the working directory and exits when a named mutex is absent; if the
 * mutex exists, the method returns so the caller continues.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Launcherlib
{
    public class MainEmuF
    {
        public static void EntryProc()
        {
            bool mutexEncontrado;
            Mutex MutexF = null;
            try
            {
                // Only checks that the mutex exists; it is never waited on or released here, and
                // its handle is closed at once.
                MutexF = Mutex.OpenExisting("ZEROLAUNCHER_MUTEX_V7");
                MutexF.Dispose();
                mutexEncontrado = true;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // Only a missing mutex counts as not found; other exceptions, such as access
                // denial, propagate out of the method.
                mutexEncontrado = false;
            }
            if (mutexEncontrado == false)
            {
                // The relative path is resolved against the current working directory.
                if (System.IO.File.Exists(@"Launcher.exe") == true)
                {
                    // Matches by name without extension, so any process called Launcher counts.
                    Process[] arrayprocesos = Process.GetProcessesByName("Launcher");
                    if (arrayprocesos.Length > 0)
                    {
                        Console.WriteLine("El proceso Launcher.exe está actualmente en ejecución.");
                    }
                    else
                    {
                        Console.WriteLine("El proceso Launcher.exe no está en ejecución.");
                        try
                        {
                            Process.Start("Launcher.exe");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Error al abrir Launcher.exe: " + ex.Message);
                        }
                    }
                }
                // Exit code is 0 even when Launcher.exe is missing or failed to start.
                Environment.Exit(0);
            }
        }
    }
}
