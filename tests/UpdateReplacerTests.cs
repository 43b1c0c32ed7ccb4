/*
 * Each test runs the built UpdateReplacer.exe as a child process in a fresh temp folder, passing
 * the destination App.exe, the new file under "nuevo", a process name and, in some tests, a
 * timeout or a PID, folder and timeout. Setup uses ProcessTest's WriteApp for .NET apps of a given
 * version and StartNativeCopy for running processes that carry App.exe's path. Afterwards the
 * tests check the exit code, the destination's bytes or assembly version, the marca.txt left by a
 * started App, and the log kept in the "nuevo" folder.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the built UpdateReplacer.exe as a launcher does, with the destination App.exe in the
    /// temp folder and the new one in its "nuevo" subfolder.
    /// </summary>
    public class UpdateReplacerTests : ProcessTest
    {
        private string Destino => Path.Combine(Dir, "App.exe");
        private string Nuevo => Path.Combine(Dir, "nuevo", "App.exe");
        private string Marca => Path.Combine(Dir, "marca.txt");
        private string LogFile => Path.Combine(Dir, "nuevo", "UpdateReplacer.log");

        private (int ExitCode, string Output) RunUpdater(params string[] args)
        {
            return Run(BuiltFile("UpdateReplacer.exe"), Dir, args);
        }

        private void AssertUpdatedAndStarted()
        {
            Assert.True(WaitFor(() => File.Exists(Marca)), "El ejecutable actualizado no se inicio.");
            Assert.Equal("2.0.0.0", File.ReadAllText(Marca));
            Assert.Equal("2.0.0.0", System.Reflection.AssemblyName.GetAssemblyName(Destino).Version.ToString());
            Assert.False(File.Exists(Nuevo));
            Assert.Empty(Directory.GetFiles(Dir, "*.bak"));
            Assert.Contains("Actualizacion realizada correctamente.", File.ReadAllText(LogFile));
        }

        [Fact]
        public void TooFewArgumentsPrintsUsage()
        {
            // Two arguments are one short of the three (destination, new file, name) that every
            // other call passes, so exit code 2 and the usage text are expected.
            var result = RunUpdater("a.exe", "b.exe");

            Assert.Equal(2, result.ExitCode);
            Assert.Contains("Uso: UpdateReplacer.exe", result.Output);
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(true, true)]
        [InlineData(false, false)]
        public void StoppedTargetIsReplacedAndStarted(bool destinoExists, bool oldBackupExists)
        {
            if (destinoExists)
            {
                WriteApp(Destino, "1.0.0.0");
            }

            if (oldBackupExists)
            {
                File.WriteAllText(Destino + ".bak", "backup anterior");
            }

            WriteApp(Nuevo, "2.0.0.0");

            var result = RunUpdater(Destino, Nuevo, "App");

            Assert.Equal(0, result.ExitCode);
            AssertUpdatedAndStarted();
            // The log is expected to have a backup-removal line when a destination existed, and
            // only the replace-done line otherwise.
            Assert.Contains(destinoExists ? "Eliminado backup: " : "Reemplazo completado.", File.ReadAllText(LogFile));
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(false, true)]
        [InlineData(true, true)]
        public void RunningTargetIsAwaitedOrClosed(bool ownerForm, bool closed)
        {
            // One that exits by itself within the timeout is waited for; one that runs on is closed.
            Process target = StartNativeCopy(Destino, closed ? 600 : 2);
            // A second running App.exe in another folder must still be alive afterwards, so only
            // the process at the destination path may be closed.
            Process otherCopy = StartNativeCopy(Path.Combine(Dir, "otra", "App.exe"), 600);
            WriteApp(Nuevo, "2.0.0.0");

            // A 2-second target with timeout 30 exits by itself, so no "Cerrando PID" is logged. A
            // 600-second target with timeout 1 must be closed. The PID form must also log "Matando
            // PID".
            var result = ownerForm
                ? RunUpdater(Destino, Nuevo, "App", target.Id.ToString(), Dir, "1")
                : RunUpdater(Destino, Nuevo, "App", closed ? "1" : "30");

            Assert.Equal(0, result.ExitCode);
            AssertUpdatedAndStarted();
            Assert.True(target.HasExited);
            string log = File.ReadAllText(LogFile);
            Assert.Equal(closed, log.Contains("Cerrando PID " + target.Id));
            Assert.True(!ownerForm || log.Contains("Matando PID " + target.Id));
            Assert.False(otherCopy.HasExited);
        }

        [Theory]
        [InlineData("falta")]
        [InlineData("vacio")]
        [InlineData("no .NET")]
        [InlineData("otro nombre")]
        [InlineData("version menor")]
        public void BadNewFileLeavesDestinationUnchanged(string caso)
        {
            WriteApp(Destino, "2.0.0.0");
            byte[] before = File.ReadAllBytes(Destino);
            Directory.CreateDirectory(Path.GetDirectoryName(Nuevo));

            // "falta" has no case: the "nuevo" folder exists but holds no file.
            switch (caso)
            {
                case "vacio":
                    File.WriteAllBytes(Nuevo, new byte[0]);
                    break;
                case "no .NET":
                    File.Copy("/bin/sleep", Nuevo);
                    break;
                case "otro nombre":
                    WriteApp(Nuevo, "3.0.0.0", "Otro");
                    break;
                case "version menor":
                    WriteApp(Nuevo, "1.0.0.0");
                    break;
            }

            var result = RunUpdater(Destino, Nuevo, "App");

            Assert.Equal(1, result.ExitCode);
            Assert.Equal(before, File.ReadAllBytes(Destino));
            Assert.Contains("Error en updater: ", File.ReadAllText(LogFile));
            Assert.False(File.Exists(Marca));
        }

        [Theory]
        [InlineData(4)]
        [InlineData(5)]
        public void FileInUseOrFailedReplaceKeepTheOldFile(int exitCode)
        {
            // Exit code 4 is expected when the destination is held by a running process and the
            // name given is "Otro". Exit code 5 is expected when a directory sits at the .bak
            // path. In both cases the old destination and the new file must stay.
            if (exitCode == 4)
            {
                // Held by a process that is not the target: no process named "Otro" is closed.
                StartNativeCopy(Destino, 600);
            }
            else
            {
                WriteApp(Destino, "1.0.0.0");
                Directory.CreateDirectory(Destino + ".bak");
            }

            byte[] before = File.ReadAllBytes(Destino);
            WriteApp(Nuevo, "2.0.0.0");

            Assert.Equal(exitCode, RunUpdater(Destino, Nuevo, exitCode == 4 ? "Otro" : "App", "1").ExitCode);
            Assert.Equal(before, File.ReadAllBytes(Destino));
            Assert.True(File.Exists(Nuevo));
        }
    }
}
