/*
 * Replaces an executable on disk with a new copy and starts the replaced file. Main reads the
 * target path, new file path and process name, then calls WaitForExitAndUnlock, which polls for
 * matching processes and checks the file with IsFileLocked. If that wait times out, Main kills the
 * processes by name and waits five more seconds. It then swaps the file with ReplaceExecutable and
 * launches it. Each failing stage returns its own exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace UpdateReplacer
{
    internal class Program
    {
        /// <summary>
        /// Exit codes: 0 success, 1 unexpected error, 2 too few arguments, 3 new file missing, 4
        /// target still in use, 5 replacement failed, 6 launch failed.
        /// </summary>
        static int Main(string[] args)
        {
            Console.Title = "Update Replacer - ZeroLauncher";
            try
            {
                if (args.Length < 3)
                {
                    Console.WriteLine("Uso: Updater.exe <ruta_destino_actual> <ruta_nueva_en_launcher> <processNameSinExe> [timeoutSeconds]");
                    return 2;
                }

                string destinoPath = args[0];
                string newFilePath = args[1];
                string processName = args[2];
                int timeoutSeconds = 30;
                // The optional fourth argument must parse as a positive integer; "60" gives 60
                // seconds, while "0", "-5" or "abc" keep the default of 30.
                if (args.Length >= 4 && int.TryParse(args[3], out int parsedTimeout) && parsedTimeout > 0) timeoutSeconds = parsedTimeout;

                Console.WriteLine($"Destino: {destinoPath}");
                Console.WriteLine($"Nuevo: {newFilePath}");
                Console.WriteLine($"Proceso objetivo: {processName}");
                Console.WriteLine($"Timeout: {timeoutSeconds}s");

                // Only the new file must exist; a missing destination is allowed and is handled by
                // the move branch of ReplaceExecutable.
                if (!File.Exists(newFilePath))
                {
                    Console.WriteLine("No existe el nuevo ejecutable en la ruta especificada.");
                    return 3;
                }

                // Espera a que el proceso principal termine y que el archivo se libere.
                if (!WaitForExitAndUnlock(destinoPath, processName, TimeSpan.FromSeconds(timeoutSeconds)))
                {
                    // Si no se desbloqueó, intentamos matar procesos por nombre (forzado).
                    Console.WriteLine("Timeout esperando al proceso. Intentando terminar procesos por nombre...");
                    try
                    {
                        // Each kill sits in its own try, so one failure is logged and the
                        // remaining processes are still attempted.
                        foreach (var p in Process.GetProcessesByName(processName))
                        {
                            try
                            {
                                Console.WriteLine($"Matando PID {p.Id}...");
                                p.Kill();
                            }
                            catch (Exception ex) { Console.WriteLine($"No pude matar PID {p.Id}: {ex.Message}"); }
                        }
                    }
                    catch (Exception ex) { Console.WriteLine("Error al intentar matar procesos: " + ex.Message); }

                    // Espera corta adicional
                    Thread.Sleep(700);

                    // The second wait is short: at 300 ms per pass, 5 seconds gives about 17
                    // checks before giving up with code 4.
                    if (!WaitForExitAndUnlock(destinoPath, processName, TimeSpan.FromSeconds(5)))
                    {
                        Console.WriteLine("El archivo sigue en uso. No puedo reemplazarlo.");
                        return 4;
                    }
                }

                // Reemplazar con backup
                try
                {
                    // Any exception from File.Replace or File.Move is reported and mapped to exit
                    // code 5.
                    ReplaceExecutable(destinoPath, newFilePath);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error reemplazando archivo: " + ex.Message);
                    return 5;
                }

                // Lanzar el ejecutable actualizado
                try
                {
                    Console.WriteLine("Iniciando el ejecutable actualizado...");
                    // The working directory is the folder of the replaced file, so the new process
                    // resolves relative paths there; a path with no folder part yields an empty
                    // string.
                    var psi = new ProcessStartInfo
                    {
                        FileName = destinoPath,
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(destinoPath) ?? ""
                    };
                    Process.Start(psi);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("No pude iniciar el ejecutable nuevo: " + ex.Message);
                    return 6;
                }

                // Limpieza: borrar archivo de la nueva versión si todavía existe
                try { if (File.Exists(newFilePath)) File.Delete(newFilePath); } catch { }

                Console.WriteLine("Actualización realizada correctamente.");
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error en updater: " + ex.Message);
                return 1;
            }
        }

        // Espera hasta que acabe el proceso cuyo nombre coincide con processName (sin .exe)
        // y verifica que el archivo en disco quede accesible para escritura.
        private static bool WaitForExitAndUnlock(string destinoPath, string processName, TimeSpan timeout)
        {
            // Both the process check and the lock check must pass in the same iteration; with a 30
            // second timeout and 300 ms sleeps that is roughly 100 iterations.
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed < timeout)
            {
                bool fileLocked = IsFileLocked(destinoPath);

                // Comprobar proceso
                var procs = string.IsNullOrEmpty(processName) ? new Process[0] : Process.GetProcessesByName(processName);
                bool procAlive = procs.Any();
                foreach (var p in procs) p.Dispose();

                if (!procAlive && !fileLocked)
                    return true;

                Thread.Sleep(300);
            }
            return false;
        }

        private static bool IsFileLocked(string filePath)
        {
            if (!File.Exists(filePath)) return false;
            FileStream fs = null;
            try
            {
                // Opening with FileShare.None fails while any other handle is open on the file, so
                // success means no one else holds it.
                fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None);
                // Si se abre con FileShare.None conseguimos exclusivo -> no estaba bloqueado
                return false;
            }
            catch (IOException)
            {
                return true;
            }
            catch 
            {
                // Other errors, such as denied access, also count as locked, so the caller keeps
                // waiting instead of attempting the replace.
                return true;
            }
            finally
            {
                if (fs != null) fs.Close();
            }
        }

        private static void ReplaceExecutable(string destino, string fuente)
        {
            // Si existe destino, hacemos copia atómica (File.Replace crea .bak para atomic swap)
            if (File.Exists(destino))
            {
                // For example, "app.exe" gets the backup path "app.exe.bak" in the same folder.
                string backup = destino + ".bak";
                // Si existe backup antiguo, intentar borrar
                if (File.Exists(backup))
                {
                    // A leftover backup is removed first; if that fails the error is ignored and
                    // File.Replace handles the existing file.
                    try { File.Delete(backup); } catch { }
                }

                // File.Replace puts the source content at the destination path and saves the old
                // destination as the backup; the source path no longer exists afterwards.
                File.Replace(fuente, destino, backup);
                // Borrar backup luego
                if (File.Exists(backup))
                {
                    // The backup is discarded after a successful swap, so no rollback copy is
                    // kept.
                    try { File.Delete(backup); } catch { }
                }
            }
            else
            {
                // Si no existe destino, simplemente mover
                if (File.Exists(destino))
                {
                    try { File.Delete(destino); } catch (Exception ex) { throw new IOException("No pude eliminar el destino: " + ex.Message, ex); }
                }
                // Used when there is no current file: the new file is moved into the destination
                // path.
                File.Move(fuente, destino);
            }
        }
    }
}
