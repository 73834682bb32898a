/*
 * Runs the built example as a child dotnet process in a fresh temporary folder, writing the given
 * config to BepInEx/config there when it is non-empty. Each config-and-arguments pair is cached,
 * so tests that share one start the process once. Marker then picks one player's printed line
 * after a given step.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SelroTra.HelldiversTag.Tests;

/// <summary>Starts the example, built beside the tests, in a fresh game folder holding the given config file.</summary>
internal static class ExampleRun
{
    internal const string Default = "";
    internal const string Changed = "[General]\nShowPlate = false\nPlateOpacity = 0.3\nColorOverride = #00FF00\n[EMP]\nHideExtraInfoInEmp = false\n";
    internal const string Disabled = "[General]\nEnabled = false\n";

    private static readonly ConcurrentDictionary<string, string> Outputs = new();

    internal static string Output(string config, string args = "") => Outputs.GetOrAdd(config + "|" + args, _ =>
    {
        string folder = Directory.CreateTempSubdirectory("helldiverstag-").FullName;
        if (config.Length > 0)
        {
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "SelroTra.HelldiversTag.cfg"), config);
        }
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "HelldiversTag.Example.dll")}\" {args}")
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using Process process = Process.Start(start)!;
        // Standard output is read to the end before WaitForExit, so the child never stalls on a
        // full output pipe.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, output + process.StandardError.ReadToEnd());
        return output;
    });

    /// <summary>The example's line for one marker after the step whose title starts with the given number.</summary>
    internal static string Marker(string output, int step, string nick)
    {
        string[] lines = output.Split('\n');
        int header = Array.FindIndex(lines, l => l.StartsWith($"== {step}.", StringComparison.Ordinal));
        // The example pads nicks to seven characters, so "Newbie" prints as "Newbie " and the
        // trailing space keeps one nick from matching a longer one that starts with it.
        return lines.Skip(header + 1).First(l => l.StartsWith(nick + " ", StringComparison.Ordinal));
    }
}
