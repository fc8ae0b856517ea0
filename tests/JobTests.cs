using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class JobTests {
    static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;

    // Runs one of the built programs as its users do, under Mono, and returns its exit code and output.
    static (int Code, string Output) Run(string exe, params string[] args) {
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Here, exe) + "\" " + string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var p = Process.Start(start)) {
            var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output);
        }
    }

    [Fact]
    public void SelfTestPrintsPass() {
        var r = Run("HearthAndHoldSetup.exe", "--self-test");
        Assert.Equal(0, r.Code);
        Assert.StartsWith("PASS:", r.Output);
    }
}
