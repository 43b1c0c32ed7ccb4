using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.CSharp;
using Xunit;

// A process that another test starts while a file is being copied holds that file open for
// writing until it runs its own, so running the copy could fail (Text file busy): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A fresh temp folder per test, child processes started from it, and cleanup of both.
    /// </summary>
    public abstract class ProcessTest : IDisposable
    {
        private static readonly string CacheDir = Path.Combine(Path.GetTempPath(), "tests-app-" + Guid.NewGuid().ToString("N"));
        private readonly List<Process> _started = new List<Process>();
        protected readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "test-" + Guid.NewGuid().ToString("N"))).FullName;

        protected static string BuiltFile(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        }

        /// <summary>
        /// Runs a program to its end and returns its exit code and what it printed.
        /// </summary>
        protected static (int ExitCode, string Output) Run(string fileName, string workingDirectory, params string[] args)
        {
            var startInfo = new ProcessStartInfo(fileName, string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = workingDirectory
            };

            using (Process process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(120000), "El proceso no termino: " + fileName);
                return (process.ExitCode, output);
            }
        }

        /// <summary>
        /// Copies the system's native sleep to the path and starts it from there, so the process
        /// carries that file's name and path as a running Windows program would.
        /// </summary>
        protected Process StartNativeCopy(string path, int seconds)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy("/bin/sleep", path, true);
            Process process = Process.Start(new ProcessStartInfo(path, seconds.ToString()) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) });
            _started.Add(process);
            // Mono returns before the child has run the file; then its command line names it.
            Assert.True(WaitFor(() => File.ReadAllText("/proc/" + process.Id + "/cmdline").StartsWith(path)));
            return process;
        }

        /// <summary>
        /// Writes a .NET App.exe (or another assembly name) of the version given; its Main leaves
        /// marca.txt with that version beside itself.
        /// </summary>
        protected static void WriteApp(string path, string version, string assemblyName = "App")
        {
            string compiled = Path.Combine(CacheDir, assemblyName + "-" + version, assemblyName + ".exe");
            if (!File.Exists(compiled))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(compiled));
                string source = "[assembly: System.Reflection.AssemblyVersion(\"" + version + "\")]\n"
                    + "class App { static void Main() { System.IO.File.WriteAllText(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, \"marca.txt\"), \"" + version + "\"); } }";
                CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = compiled }, source);
                Assert.False(results.Errors.HasErrors, "No compilo App " + version);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(compiled, path, true);
        }

        protected static bool WaitFor(Func<bool> condition)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.Elapsed > TimeSpan.FromSeconds(20))
                {
                    return false;
                }

                Thread.Sleep(100);
            }

            return true;
        }

        public void Dispose()
        {
            foreach (Process process in _started)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                }
                catch (InvalidOperationException)
                {
                }
            }

            try
            {
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
