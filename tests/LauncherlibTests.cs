using System.IO;
using System.Threading;
using Launcherlib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The start-up gate. Under Mono a named mutex is seen only inside the process that made it, so
    /// the branch where the launcher's mutex exists is run here, in the test's own process.
    /// </summary>
    public class LauncherlibTests : ProcessTest
    {
        private const string GoOnLine = "El host continua.";

        [Fact]
        public void HeldMutexLetsTheHostGoOn()
        {
            using (var mutex = new Mutex(true, "ZEROLAUNCHER_MUTEX_V7"))
            {
                // Without the mutex the gate would end this test process here.
                MainEmuF.EntryProc();
            }
        }

        [Theory]
        [InlineData("parado")]
        [InlineData("falta")]
        [InlineData("en ejecucion")]
        public void WithoutMutexTheHostEnds(string launcher)
        {
            if (launcher == "parado")
            {
                File.Copy(BuiltFile("Launcher.exe"), Path.Combine(Dir, "Launcher.exe"));
            }
            else if (launcher == "en ejecucion")
            {
                StartNativeCopy(Path.Combine(Dir, "Launcher.exe"), 600);
            }

            var result = Run(BuiltFile("LauncherHost.exe"), Dir);

            Assert.Equal(0, result.ExitCode);
            Assert.DoesNotContain(GoOnLine, result.Output);
            Assert.Equal(launcher == "parado", result.Output.Contains("Launcher iniciado en " + Dir));
            Assert.Equal(launcher == "en ejecucion", result.Output.Contains("El proceso Launcher.exe está actualmente en ejecución."));
        }
    }
}
