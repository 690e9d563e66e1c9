// Session and state sync between a host and a client, two example processes joined over the loopback address.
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
    public void HostsLiftRisesOnTheClientOnTheSameClock()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString(CultureInfo.InvariantCulture);
        listener.Stop();

        string Ticks(int count) => string.Join(" ", Enumerable.Repeat("wait 1", count));
        using var host = Example($"--host --port {port} auto wait 1 lift 1 {Ticks(30)}");
        using var client = Example($"--client --port {port} {Ticks(3)} lift 1 auto cancel dog dogring 0 {Ticks(21)}");
        var deadline = DateTime.UtcNow.AddSeconds(60);
        string clientOutput = client.Finish(deadline), hostOutput = host.Finish(deadline);

        Assert.True(host.ExitCode == 0, hostOutput);
        Assert.True(client.ExitCode == 0, clientOutput);
        Assert.Contains("深巨星联机 · 客机 1 地图握手通过", hostOutput);
        Assert.Contains("深巨星联机 · 已收到房主地图状态并确认本局", clientOutput);
        // The debug calls are the host's: a client is refused.
        Assert.Contains("> lift: 请等飞船停稳、三扇门配对完成。", clientOutput);
        Assert.Contains("> auto: 自动刷新由房主管理。", clientOutput);
        Assert.Contains("> cancel: 当前没有可取消的测试。", clientOutput);
        Assert.Contains("> dog: False 无眼狗生成需要房主在深巨星地表。", clientOutput);
        Assert.Contains("> dogring: False 仅房主在深巨星落地后可测试狗的牵引环。", clientOutput);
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
        Assert.InRange(clientUp.Max(report => report.Time), hostUp.Min(report => report.Time), hostUp.Max(report => report.Time) + 1.5);    }

    [Fact]
    public void HandshakeNeedsTheHostsSessionEchoedAndBoardingSerialsMustRise()
    {
        var round = Round.Current;
        var net = Unity.Netcode.NetworkManager.Singleton;
        ulong id = net.LocalClientId, session = round.Session;
        void Request(ulong nonce, ulong claimed) => Send("com.selsarel.giantsdeep.lift.request.v33", writer =>
        {
            writer.WriteValueSafe(nonce);
            writer.WriteValueSafe(claimed);
        });
        void Board(ulong claimed, int serial) => Send("com.selsarel.giantsdeep.ring.board.v3", writer =>
        {
            writer.WriteValueSafe(claimed);
            writer.WriteValueSafe(serial);
            writer.WriteValueSafe((byte)0);
        });
        bool Reviewed(int serial)
        {
            int mark = Round.Mark;
            Round.Run(1.4f);
            return Round.Logged(mark, $"客机 {id} 第 {serial} 次登乘");
        }

        // A first request only gets state; another session or a zero nonce gets nothing; the echo makes it ready.
        Request(41, 0);
        Request(41, session + 1);
        Request(0, session);
        Assert.False(round.IsReady(id));
        Board(session, 1);
        Assert.False(Reviewed(1));
        int ready = Round.Mark;
        Request(41, session);
        Assert.True(round.IsReady(id));
        Assert.True(Round.Logged(ready, $"客机 {id} 地图握手通过"));

        // A ready player's boarding goes to the host's review once per rising serial, in this session only.
        Board(session, 1);
        Assert.True(Reviewed(1));
        Board(session, 1);
        Assert.False(Reviewed(1));
        Board(session + 1, 2);
        Board(session, 0);
        Assert.False(Reviewed(2));
        Board(session, 2);
        Assert.True(Reviewed(2));

        // A new nonce starts the player over: its old serials are forgotten.
        Request(42, session);
        Board(session, 1);
        Assert.True(Reviewed(1));
        Request(43, session);
        Round.Reset();
    }

    static void Send(string message, Action<Unity.Netcode.FastBufferWriter> write)
    {
        using var writer = new Unity.Netcode.FastBufferWriter(16, Unity.Collections.Allocator.Temp);
        write(writer);
        var net = Unity.Netcode.NetworkManager.Singleton;
        net.CustomMessagingManager.SendNamedMessage(message, net.LocalClientId, writer);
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

    /// <summary>One example process, its output gathered as it runs; it must end by itself before the deadline.</summary>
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

        public string Finish(DateTime deadline)
        {
            if (!process.WaitForExit(TimeSpan.FromTicks(Math.Max(0, (deadline - DateTime.UtcNow).Ticks)))) process.Kill(true);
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
