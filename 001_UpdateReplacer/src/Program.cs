/*
 * Completes a self-update by replacing a .NET executable with a newly downloaded one and
 * restarting it. Main parses the arguments and checks the new file with ValidateNewExecutable. It
 * then waits until no process with the same name and full path is running and the file opens
 * exclusively. If that wait times out, it closes only those matching processes and waits five more
 * seconds. It swaps the file with TryReplaceExecutable, keeping the old copy as a backup, starts
 * the updated file, and deletes backups only after the start succeeds. Every step goes through
 * Log, and each failure stage returns its own exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UpdateReplacer
{
    class Program
    {
        /// <summary>
        /// Up to 10 tries with 700 ms between them, so a file still held briefly after its process
        /// exits gets nine pauses, about 6.3 seconds in total, to be released.
        /// </summary>
        private const int ReplaceAttempts = 10;
        private const int ReplaceRetryDelayMs = 700;
        /// <summary>
        /// Stays empty until Main picks the log folder, so messages logged earlier, such as the
        /// usage line, reach only the console.
        /// </summary>
        private static string _logPath;

        /// <summary>
        /// Returns 0 on success, 2 for too few arguments, 4 when the file stays in use, 5 when
        /// replacement fails, 6 when the restart fails, and 1 for any thrown exception, including a
        /// failed validation.
        /// </summary>
        static int Main(string[] args)
        {
            Console.Title = "Update Replacer - ZeroLauncher";

            try
            {
                if (args.Length < 3)
                {
                    Log("Uso: UpdateReplacer.exe <ruta_destino_actual> <ruta_nueva_en_launcher> <processNameSinExe> [ownerPid] [launcherRoot] [timeoutSeconds]");
                    return 2;
                }

                string rutaDestino = Path.GetFullPath(args[0]);
                string rutaNueva = Path.GetFullPath(args[1]);
                string processName = args[2];

                // The optional arguments depend on the count. With six or more, the fourth is the
                // owner PID, the fifth the launcher root and the sixth the timeout. With four or
                // five, the fourth is read as the timeout and the fifth is ignored. For example,
                // "a.exe b.exe App 45" gives a 45 s timeout and PID 0.
                int ownerPid = 0;
                int timeoutSeconds = 30;
                string launcherRoot = Path.GetDirectoryName(rutaDestino) ?? string.Empty;

                if (args.Length >= 6)
                {
                    // TryParse sets ownerPid to 0 when the text is not a number.
                    int.TryParse(args[3], out ownerPid);
                    launcherRoot = Path.GetFullPath(args[4]);

                    // A zero, negative or unparsable timeout keeps the 30 s default.
                    if (int.TryParse(args[5], out var parsedTimeout) && parsedTimeout > 0)
                    {
                        timeoutSeconds = parsedTimeout;
                    }
                }
                else if (args.Length >= 4 && int.TryParse(args[3], out var parsedTimeoutOnly) && parsedTimeoutOnly > 0)
                {
                    timeoutSeconds = parsedTimeoutOnly;
                }

                string newExeDir = Path.GetDirectoryName(rutaNueva);
                // The log sits next to the new executable; launcherRoot is used only when that
                // path has no directory part.
                _logPath = Path.Combine(string.IsNullOrWhiteSpace(newExeDir) ? launcherRoot : newExeDir, "UpdateReplacer.log");

                Log("==== Inicio UpdateReplacer ====");
                Log("Destino: " + rutaDestino);
                Log("Nuevo: " + rutaNueva);
                Log("Proceso objetivo: " + processName);
                Log("PID origen: " + ownerPid);
                Log("Raiz launcher: " + launcherRoot);
                Log("Timeout: " + timeoutSeconds + "s");

                // Validation runs before any process is touched, so a bad download throws into the
                // catch, exits with 1 and leaves the running copy alone.
                ValidateNewExecutable(rutaDestino, rutaNueva);

                TimeSpan timeout = TimeSpan.FromSeconds(timeoutSeconds);

                // The first wait lets the program close by itself. The forced close happens only
                // after that wait times out, and it gets a fixed 5 s for the file to be released.
                if (!WaitForExitAndUnlock(rutaDestino, processName, timeout))
                {
                    Log("Timeout esperando cierre. Se cerraran solo procesos con la misma ruta destino.");
                    CloseTargetProcesses(rutaDestino, processName, ownerPid);

                    if (!WaitForExitAndUnlock(rutaDestino, processName, TimeSpan.FromSeconds(5)))
                    {
                        Log("El archivo sigue en uso despues de cerrar procesos de la misma ruta.");
                        return 4;
                    }
                }

                if (!TryReplaceExecutable(rutaDestino, rutaNueva, out string backupPath))
                {
                    return 5;
                }

                if (!TryStartUpdatedLauncher(rutaDestino))
                {
                    return 6;
                }

                // Backups are removed only after the restart succeeds, so on exit codes 5 or 6
                // they stay on disk. When a timestamped backup was used, the older .bak that
                // caused it is removed too.
                DeleteFileIfExists(backupPath, "backup");
                if (!string.Equals(backupPath, rutaDestino + ".bak", StringComparison.OrdinalIgnoreCase))
                {
                    DeleteFileIfExists(rutaDestino + ".bak", "backup anterior");
                }

                // Importante: eliminar el ejecutable temporal solo despues de Start.
                DeleteFileIfExists(rutaNueva, "ejecutable nuevo residual");

                Log("Actualizacion realizada correctamente.");
                return 0;
            }
            catch (Exception ex)
            {
                Log("Error en updater: " + ex.Message, ex);
                return 1;
            }
        }

        private static void ValidateNewExecutable(string rutaDestino, string rutaNueva)
        {
            if (!File.Exists(rutaNueva))
            {
                throw new FileNotFoundException("No existe el nuevo ejecutable en la ruta especificada.", rutaNueva);
            }

            var fileInfo = new FileInfo(rutaNueva);
            if (fileInfo.Length <= 0)
            {
                throw new InvalidDataException("El nuevo ejecutable esta vacio.");
            }

            AssemblyName newAssembly;
            try
            {
                newAssembly = AssemblyName.GetAssemblyName(rutaNueva);
            }
            catch (Exception ex)
            {
                throw new InvalidDataException("El nuevo ejecutable no es un ensamblado .NET valido.", ex);
            }

            string expectedName = Path.GetFileNameWithoutExtension(rutaDestino);
            Version currentVersion = null;

            if (File.Exists(rutaDestino))
            {
                try
                {
                    AssemblyName currentAssembly = AssemblyName.GetAssemblyName(rutaDestino);
                    expectedName = currentAssembly.Name;
                    currentVersion = currentAssembly.Version;
                }
                catch (Exception ex)
                {
                    Log("No se pudo leer el assembly actual, se validara contra nombre de archivo: " + ex.Message);
                }
            }

            if (!string.Equals(newAssembly.Name, expectedName, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("El ejecutable nuevo no corresponde al launcher actual. Esperado: " + expectedName + ", recibido: " + newAssembly.Name);
            }

            // Skipped when either version is unknown, as when the current file is missing or
            // unreadable.
            if (currentVersion != null && newAssembly.Version != null && newAssembly.Version.CompareTo(currentVersion) < 0)
            {
                throw new InvalidDataException("El ejecutable nuevo tiene una version menor. Actual: " + currentVersion + ", nuevo: " + newAssembly.Version);
            }

            Log("Validacion OK. Assembly: " + newAssembly.Name + " v" + newAssembly.Version + ", tamano: " + fileInfo.Length + " bytes");
        }

        /// <summary>
        /// Polls every 300 ms until the destination can be opened exclusively and no matching
        /// process remains; a 30 s timeout gives roughly 100 polls. Returns false on timeout
        /// without touching any process.
        /// </summary>
        private static bool WaitForExitAndUnlock(string destinoPath, string processName, TimeSpan timeout)
        {
            var sw = Stopwatch.StartNew();

            while (sw.Elapsed < timeout)
            {
                bool locked = IsFileLocked(destinoPath);
                bool hasProcesses = HasTargetProcesses(destinoPath, processName);

                if (!locked && !hasProcesses)
                {
                    return true;
                }

                Thread.Sleep(300);
            }

            return false;
        }

        /// <summary>
        /// Only processes whose main module path equals the destination are touched. The process
        /// whose PID came in as ownerPid is killed at once. Others get CloseMainWindow and 3 s to
        /// exit, and are killed if they have no window, do not exit, or throw. Each Process is
        /// disposed in finally, also on continue.
        /// </summary>
        private static void CloseTargetProcesses(string destinoPath, string processName, int ownerPid)
        {
            Process[] processes = GetTargetProcesses(destinoPath, processName);

            foreach (Process process in processes)
            {
                try
                {
                    Log("Cerrando PID " + process.Id + " (" + GetProcessPath(process) + ")");

                    if (process.Id == ownerPid)
                    {
                        TryKillProcess(process);
                        continue;
                    }

                    try
                    {
                        if (process.CloseMainWindow() && process.WaitForExit(3000))
                        {
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("No se pudo cerrar con CloseMainWindow PID " + process.Id + ": " + ex.Message);
                    }

                    TryKillProcess(process);
                }
                finally
                {
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Disposes every handle it fetches, since this runs on each 300 ms poll.
        /// </summary>
        private static bool HasTargetProcesses(string destinoPath, string processName)
        {
            Process[] processes = GetTargetProcesses(destinoPath, processName);

            try
            {
                return processes.Length > 0;
            }
            finally
            {
                foreach (Process process in processes)
                {
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Filters by name first and then by full normalized path, so copies of the same program
        /// installed elsewhere keep running. A process whose path cannot be read gives an empty
        /// string and never matches, because the destination is always a full path. The processes
        /// filtered out are disposed here.
        /// </summary>
        private static Process[] GetTargetProcesses(string destinoPath, string processName)
        {
            if (string.IsNullOrWhiteSpace(processName))
            {
                return new Process[0];
            }

            string normalizedDestino = NormalizePath(destinoPath);

            Process[] processes = Process.GetProcessesByName(processName);
            Process[] targets = processes
                .Where(p => string.Equals(NormalizePath(GetProcessPath(p)), normalizedDestino, StringComparison.OrdinalIgnoreCase))
                .ToArray();

            foreach (Process process in processes.Except(targets))
            {
                process.Dispose();
            }

            return targets;
        }

        /// <summary>
        /// Reading MainModule can throw for processes of another bitness or without access rights;
        /// any such failure yields an empty path.
        /// </summary>
        private static string GetProcessPath(Process process)
        {
            try
            {
                return process.MainModule?.FileName ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Kill failures, such as a process that already exited, are only logged; the later wait
        /// decides whether the file is free.
        /// </summary>
        private static void TryKillProcess(Process process)
        {
            try
            {
                Log("Matando PID " + process.Id + "...");
                process.Kill();
                process.WaitForExit(5000);
            }
            catch (Exception ex)
            {
                Log("No se pudo matar PID " + process.Id + ": " + ex.Message);
            }
        }

        /// <summary>
        /// File.Replace puts the new file in place and moves the old one to the backup path in one
        /// call. File.Move is used when no destination exists, since there is nothing to back up.
        /// Each failure is logged with its exception and retried after ReplaceRetryDelayMs, and the
        /// last failed attempt returns false.
        /// </summary>
        private static bool TryReplaceExecutable(string destino, string fuente, out string backup)
        {
            backup = GetBackupPath(destino);

            for (int attempt = 1; attempt <= ReplaceAttempts; attempt++)
            {
                try
                {
                    Log("Intento de reemplazo " + attempt + "/" + ReplaceAttempts);

                    if (File.Exists(destino))
                    {
                        File.Replace(fuente, destino, backup);
                    }
                    else
                    {
                        File.Move(fuente, destino);
                    }

                    Log("Reemplazo completado.");
                    return true;
                }
                catch (Exception ex)
                {
                    Log("Error reemplazando archivo: " + ex.Message, ex);

                    if (attempt == ReplaceAttempts)
                    {
                        return false;
                    }

                    Thread.Sleep(ReplaceRetryDelayMs);
                }
            }

            return false;
        }

        /// <summary>
        /// Leaves an existing .bak untouched by choosing a name stamped with the current time to
        /// the second; Main later deletes both.
        /// </summary>
        private static string GetBackupPath(string destino)
        {
            string backup = destino + ".bak";
            if (!File.Exists(backup))
            {
                return backup;
            }

            string uniqueBackup = destino + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak";
            Log("Ya existe un backup anterior, se usara backup temporal: " + uniqueBackup);
            return uniqueBackup;
        }

        /// <summary>
        /// Starts the file through the Windows shell, with the working directory set to the
        /// executable's folder so relative paths resolve beside it. The new process is not waited
        /// on, so success only means Start did not throw.
        /// </summary>
        private static bool TryStartUpdatedLauncher(string rutaDestino)
        {
            try
            {
                Log("Iniciando el ejecutable actualizado...");

                var startInfo = new ProcessStartInfo
                {
                    FileName = rutaDestino,
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(rutaDestino) ?? string.Empty
                };

                Process.Start(startInfo);
                Log("Ejecutable actualizado iniciado correctamente.");
                return true;
            }
            catch (Exception ex)
            {
                Log("No se pudo iniciar el ejecutable nuevo: " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Treats the file as locked when it cannot be opened for reading and writing with no
        /// sharing; any exception, not only IOException, returns true. A missing file counts as
        /// free, so the destination's absence does not block the wait.
        /// </summary>
        private static bool IsFileLocked(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return false;
            }

            FileStream stream = null;

            try
            {
                stream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                return false;
            }
            catch (IOException)
            {
                return true;
            }
            catch
            {
                return true;
            }
            finally
            {
                stream?.Close();
            }
        }

        /// <summary>
        /// Never throws: a missing file is skipped silently and a failed delete is only logged, so
        /// cleanup cannot change the exit code.
        /// </summary>
        private static void DeleteFileIfExists(string path, string description)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                    Log("Eliminado " + description + ": " + path);
                }
            }
            catch (Exception ex)
            {
                Log("No se pudo eliminar " + description + " (" + path + "): " + ex.Message);
            }
        }

        /// <summary>
        /// Makes paths comparable by turning them absolute and trimming trailing separators. If
        /// GetFullPath throws on an invalid path, only the trim is applied. Empty or whitespace
        /// input becomes empty.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            try
            {
                return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
        }

        /// <summary>
        /// Opens and closes the file on every call with FileShare.ReadWrite, so the log is never
        /// held open and can be read while the tool runs. The file also gets the inner exception's
        /// message, which the console does not.
        /// </summary>
        private static void Log(string message, Exception ex = null)
        {
            string line = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + message;
            Console.WriteLine(line);

            if (ex != null)
            {
                Console.WriteLine("Exception: " + ex.Message);
                Console.WriteLine("StackTrace: " + ex.StackTrace);
            }

            if (string.IsNullOrWhiteSpace(_logPath))
            {
                return;
            }

            try
            {
                using (var fileStream = new FileStream(_logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var writer = new StreamWriter(fileStream))
                {
                    writer.WriteLine(line);

                    if (ex != null)
                    {
                        writer.WriteLine("Exception: " + ex.Message);
                        writer.WriteLine("StackTrace: " + ex.StackTrace);

                        if (ex.InnerException != null)
                        {
                            writer.WriteLine("InnerException: " + ex.InnerException.Message);
                        }
                    }
                }
            }
            catch
            {
                // Nunca fallar el update por no poder escribir el log.
            }
        }
    }
}
