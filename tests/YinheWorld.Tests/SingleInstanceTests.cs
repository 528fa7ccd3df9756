/*
 * Starts the built program twice under mono and checks that the second process exits with code 0
 * within 15 s while the first keeps running. The first instance's probe reaching the shared test
 * service is taken as the sign that its window is up.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;
using static Harness;

/// <summary>The built program started twice.</summary>
public class SingleInstanceTests
{
    private static Process Start()
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "YinheWorld.exe");
        // The exe is taken from the test output folder and run through mono, not started directly.
        return Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false });
    }

    [Fact]
    public void SecondStart_EndsAndHandsOverToTheFirst()
    {
        Service.Reset();
        var probes = Service.Probes;
        using (var first = Start())
        {
            try
            {
                // The first instance's tab probing the service shows that its window is up.
                var stopwatch = Stopwatch.StartNew();
                while (Volatile.Read(ref Service.Probes) == probes && stopwatch.Elapsed.TotalSeconds < 30) Thread.Sleep(100);
                Assert.NotEqual(probes, Volatile.Read(ref Service.Probes));
                using (var second = Start())
                {
                    var ended = second.WaitForExit(15000);
                    if (!ended) second.Kill();
                    Assert.True(ended);
                    Assert.Equal(0, second.ExitCode);
                }
                // A false WaitForExit(1000) means the first instance is still running a second
                // after the second one ended.
                Assert.False(first.WaitForExit(1000));
            }
            finally
            {
                // The first instance is killed in finally, so a failed assert leaves no process
                // running.
                if (!first.HasExited) first.Kill();
            }
        }
    }
}
