/*
 * Runs the stub host as a separate dotnet process with NpcSample.dll and a player position, feeds
 * it npcsample commands on standard input and compares the console lines it prints. Every call to
 * Run starts a fresh process, so entities, knowledge and held items never carry over between
 * tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace NpcSample.Tests;

public class NpcSampleTests
{
    private const string Here = "Tobin is at (13, 64, 21); talk to him";
    private static readonly string Folder = AppContext.BaseDirectory;

    /// <summary>
    /// Each space-separated word becomes one "npcsample &lt;word&gt;" line. With the default
    /// player, the host's World.Add gives the player entity #1, so the first entity spawned after
    /// that is #2. An empty player string leaves no coordinates to parse, so no player is added.
    /// </summary>
    private static string[] Run(string commands, string player = "10 64 20", string? folder = null)
    {
        var host = Process.Start(new ProcessStartInfo("dotnet", $"{Folder}Kiln.dll NpcSample.dll {player}")
            { WorkingDirectory = folder ?? Folder, RedirectStandardInput = true, RedirectStandardOutput = true })!;
        foreach (var command in commands.Split(' ')) host.StandardInput.WriteLine("npcsample " + command);
        // Closing input makes the host's ReadLine return null, which ends its loop and the
        // process. Without this, ReadToEnd would wait forever.
        host.StandardInput.Close();
        return host.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void HereUnlocksTobinOnceAndOffersHisQuest() =>
        Assert.Equal(new[] { "Tobin: not in the world; unlocked False; quest NotGiven", Here, Here,
            "Tobin: #2 at (13, 64, 21), idle; unlocked True; quest Offered" }, Run("status here here status"));

    [Fact]
    public void FollowAndStayNeedTobin() =>
        Assert.Equal(new[] { "no Tobin or no player", "no Tobin", Here, "#2 at (13, 64, 21), following #1 within 4-40 follows #1",
            "#2 at (13, 64, 21), home (13, 64, 21) stays" }, Run("follow stay here follow stay"));

    [Fact]
    public void TwigsAndWhistleAddToWhatThePlayerHolds() =>
        Assert.Equal(new[] { "gave 3 Material_T1_Twigs, 3 held", "gave 3 Material_T1_Twigs, 6 held", "gave 1 Kiln_NpcSample_TobinTool, 1 held" },
            Run("twigs twigs whistle"));

    [Fact]
    public void WithNoPlayerOrAnUnknownCommand() =>
        Assert.Equal(new[] { "no player in game", "Tobin: not in the world; unlocked False; quest no player",
            "no player in game", "no player in game", "unknown command: npcsample dance" }, Run("here status twigs whistle dance", ""));

    [Fact]
    public void WithoutItsDataHereGrantsNothingAndSaysWhy()
    {
        // The folder holds only the mod assembly, with no NpcSample.json beside it, so the host
        // leaves NativeQuests.Data null. The folder is also the working directory, so kiln.log is
        // written there.
        var folder = Directory.CreateTempSubdirectory().FullName + "/";
        File.Copy(Folder + "NpcSample.dll", folder + "NpcSample.dll");
        Assert.StartsWith("the native build has no npcsample data", Run("here", folder: folder)[0]);
        Assert.Contains("knowledge: native:", File.ReadAllText(folder + "kiln.log"));
    }
}
