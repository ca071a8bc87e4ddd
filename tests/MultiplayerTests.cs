using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Tests;

public class MultiplayerTests
{
    // Runs the host's frames in real time, beside the client's, until the check holds.
    static void RunUntil(Func<bool> done)
    {
        // Each frame gets the real seconds since the previous one, and the short sleep leaves the
        // client time to run; the test fails after 60 s.
        Stopwatch clock = Stopwatch.StartNew();
        double last = 0;
        while (!done())
        {
            Assert.True(clock.Elapsed.TotalSeconds < 60, "timed out");
            EngineLoop.RunFrame((float)(clock.Elapsed.TotalSeconds - last));
            last = clock.Elapsed.TotalSeconds;
            Thread.Sleep(10);
        }
    }

    [Fact]
    public void AJoiningClientShowsTheStoredItemsAndItsAimLendsTheRealItem()
    {
        using World world = new World();
        world.Run("hold Flashlight", "store", "hold Flashlight", "store", "hold Shovel", "store", "phase landed", "wait 3");
        // The client is the example program started with join and the host's port, running in a
        // fresh temporary directory.
        ProcessStartInfo start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "example.dll")}\" join {world.Ship.Network.Port}")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = Directory.CreateTempSubdirectory("sssplus-client").FullName
        };
        StringBuilder output = new StringBuilder();
        using Process client = Process.Start(start);
        // Output lines arrive on another thread, so every read and write of the buffer goes
        // through one lock.
        client.OutputDataReceived += (_, line) =>
        {
            lock (output) output.AppendLine(line.Data);
        };
        client.BeginOutputReadLine();
        Func<string, bool> printed = text =>
        {
            lock (output) return output.ToString().Contains(text);
        };
        try
        {
            client.StandardInput.WriteLine("wait 3\nshow");
            RunUntil(() => printed("held: nothing"));
            Assert.True(printed("slot 0: no data; label \"2\"; stand-in model shown"));
            Assert.True(printed("slot 1: no data; label \"1\"; stand-in model shown"));

            client.StandardInput.WriteLine("aim 1\nwait 3\nshow\nquit");
            RunUntil(() => client.HasExited);
            // Waiting once more lets the last of the redirected output arrive.
            client.WaitForExit();
            Assert.True(printed("stand-in model handed over, 1/1 parts visible, at (0.000, 0.000, 0.250)"));
            Assert.True(printed("real Shovel visible"));
            Assert.Equal("Shovel", world.Real(1).itemProperties.itemName);
        }
        finally
        {
            if (!client.HasExited) client.Kill();
        }
    }

    /// <summary>
    /// Writes the string with its length prefix and copies the bytes into a reader, which is the
    /// form the message handlers take.
    /// </summary>
    static FastBufferReader Message(string payload)
    {
        using FastBufferWriter writer = new FastBufferWriter(FastBufferWriter.GetWriteSize(payload), Allocator.Temp);
        writer.WriteValueSafe(payload);
        return new FastBufferReader(writer.ToArray(), Allocator.Temp);
    }

    [Fact]
    public void AStateThatArrivesBeforeAnyCupboardIsShownOnceOneIsThere()
    {
        typeof(SelfSortingStoragePLUS.StandIns.StandInSystem).GetField("CurrentCup", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
        World.Call("OnStateMessage", 1UL, Message("2|1|0|5|lethal_company/Flashlight"));
        using World world = new World();
        Assert.Equal("5", world.Cupboard.quantitiesTexts[2].text);
        Assert.NotNull(world.StandInRoot(2));
    }

    [Fact]
    public void MalformedMessagesAreIgnored()
    {
        using World world = new World();
        // A non-numeric quantity, a truncated pose and an empty swap buffer must all be dropped
        // without showing anything.
        World.Call("OnStateMessage", 1UL, Message("2|1|0|many|lethal_company/Flashlight"));
        World.Call("OnPoseMessage", 1UL, Message("2|lethal_company/Flashlight\u001E1,2"));
        World.Call("OnSwapMessage", 1UL, new FastBufferReader(Array.Empty<byte>(), Allocator.Temp));
        World.Frames(0.5f);
        Assert.Null(world.StandInRoot(2));
        Assert.Equal(string.Empty, world.Cupboard.quantitiesTexts[2].text);
        Assert.Contains("Bad swap message", world.Log);
    }
}
