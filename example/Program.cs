using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using BepInEx;
using UnityEngine;

namespace Example;

/// <summary>
/// The host program: "host [PORT]" or "join [PORT]". It builds the ship, loads the plugins, starts
/// the network, then runs frames in real time and takes one typed command a frame until "quit" or
/// the end of its input.
/// </summary>
internal static class Program
{
    const float FrameSeconds = 1f / 60f;

    static int Main(string[] args)
    {
        bool host = args.Length == 0 || args[0] != "join";
        int port = args.Length > 1 ? int.Parse(args[1]) : 7777;
        using Ship ship = new Ship();
        IReadOnlyList<BaseUnityPlugin> plugins = PluginLoader.Load();
        if (!ship.Start(host, port))
        {
            Console.WriteLine($"Could not join a host on {ship.Network.Address}:{port}.");
            return 1;
        }
        Console.WriteLine(host ? $"Hosting on {ship.Network.Address}:{ship.Network.Port}." : $"Joined the host on {ship.Network.Address}:{port}.");

        BlockingCollection<string> lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            for (string line = Console.ReadLine(); line != null; line = Console.ReadLine()) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        Commands commands = new Commands(ship, plugins);
        Stopwatch clock = Stopwatch.StartNew();
        double last = 0;
        double waitUntil = 0;
        while (!commands.Quit && !(lines.IsCompleted && clock.Elapsed.TotalSeconds >= waitUntil))
        {
            double now = clock.Elapsed.TotalSeconds;
            EngineLoop.RunFrame((float)(now - last));
            last = now;
            if (now >= waitUntil && lines.TryTake(out string line))
            {
                string output = commands.Run(line);
                if (output.Length > 0) Console.WriteLine(output);
                waitUntil = now + commands.WaitSeconds;
            }
            Thread.Sleep((int)(FrameSeconds * 1000));
        }
        return 0;
    }
}
