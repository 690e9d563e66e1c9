// J14: session and state sync between a host and a client, two example processes joined over the loopback address.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace GiantsDeep.Tests;

[Collection("round")]
public sealed class NetworkTests
{
    [Fact]
    public void HostsLiftRisesOnTheClientOnTheSameClockAndTheLeavingClientIsDropped()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString(CultureInfo.InvariantCulture);
        listener.Stop();

        string Ticks(int count) => string.Join(" ", Enumerable.Repeat("wait 1", count));
        using var host = Example($"--host --port {port} auto wait 1 lift 1 {Ticks(30)}");
        using var client = Example($"--client --port {port} {Ticks(24)}");
        string clientOutput = client.Finish(), hostOutput = host.Finish();

        Assert.True(host.ExitCode == 0, hostOutput);
        Assert.True(client.ExitCode == 0, clientOutput);
        Assert.Contains("深巨星联机 · 客机 1 地图握手通过", hostOutput);
        Assert.Contains("深巨星联机 · 已收到房主地图状态并确认本局", clientOutput);
        Assert.Contains("岛 1牵引通道已清空", hostOutput);
        // The client goes through the host's lift phase by phase.
        var hostPhases = Phases(hostOutput);
        Assert.Contains("岛 1 · 岛底触水。", hostPhases);
        Assert.Equal(hostPhases.Take(Phases(clientOutput).Count), Phases(clientOutput));
        Assert.Contains("岛 1 · 穿云上冲", Phases(clientOutput));

        // Island 1 is up on the client only while it is up on the host, by server time (reports a second apart).
        var (hostUp, clientUp) = (Airborne(hostOutput), Airborne(clientOutput));
        Assert.True(clientUp.Max(report => report.Height) > 100f, clientOutput);
        Assert.InRange(clientUp.Min(report => report.Time), hostUp.Min(report => report.Time) - 1.5, hostUp.Max(report => report.Time));
        Assert.InRange(clientUp.Max(report => report.Time), hostUp.Min(report => report.Time), hostUp.Max(report => report.Time) + 1.5);

        // The client ends first; the host frees its player.
        Assert.Contains("[Game] Client 1 left; player 1 is free.", hostOutput);
    }

    static List<string> Phases(string output) =>
        output.Split('\n').Select(line => line.Trim()).Where(line => line.StartsWith("[Info   :深巨星] 岛 1 · "))
            .Select(line => line["[Info   :深巨星] ".Length..]).Where(line => !line.Contains("DEBUG")).ToList();

    /// <summary>Server time and island 1's height of each report in which the island is off the water.</summary>
    static List<(double Time, float Height)> Airborne(string output) =>
        Regex.Matches(output, @"\(server ([\d.]+)s\).*岛 1 · 近岸维修站=(-?[\d.]+)")
            .Select(match => (double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
                float.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture)))
            .Where(report => report.Item2 > 1f).ToList();

    static Peer Example(string arguments) => new(arguments);

    /// <summary>One example process, its output gathered as it runs; it must end by itself within a minute.</summary>
    sealed class Peer : IDisposable
    {
        readonly Process process;
        readonly System.Text.StringBuilder output = new();

        public Peer(string arguments)
        {
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Example.dll")}\" {arguments}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            process = new Process { StartInfo = start };
            process.OutputDataReceived += (_, line) => { lock (output) output.AppendLine(line.Data); };
            process.ErrorDataReceived += (_, line) => { lock (output) output.AppendLine(line.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public int ExitCode => process.ExitCode;

        public string Finish()
        {
            if (!process.WaitForExit(60_000)) process.Kill(true);
            process.WaitForExit();
            lock (output) return output.ToString();
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill(true);
            process.Dispose();
        }
    }
}
