using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

// Each test runs the built EVRANOHost.exe under mono as the browser does, in a folder of its
// own, with XDG_DATA_HOME (LocalApplicationData on Mono) pointed at a folder of its own.
public class HostTests : IDisposable
{
    static readonly string Bin = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "bin"));
    readonly string root = Directory.CreateTempSubdirectory("evranohost-").FullName;
    readonly string app, xdg, info;

    public HostTests()
    {
        app = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
        xdg = Path.Combine(root, "xdg");
        info = Path.Combine(xdg, "EVRANO", "ipc.json");
        foreach (string exe in new[] { "EVRANOHost.exe", "EVRANO.exe" }) File.Copy(Path.Combine(Bin, exe), Path.Combine(app, exe));
    }

    // Ends every stand-in that a test started, by the pid in its info file.
    public void Dispose()
    {
        foreach (string f in Directory.GetFiles(root, "ipc.json", SearchOption.AllDirectories))
        {
            string pid = Info(f, "pid");
            try { if (pid != "") Process.GetProcessById(int.Parse(pid)).Kill(); } catch (ArgumentException) { }
        }
        Directory.Delete(root, true);
    }

    // Frames each message on the host's standard input and reads its framed reply by length
    // (a stand-in the host starts keeps the output open); stops early where the output ends.
    (List<string> Replies, int Exit) Host(string arg, params string[] messages)
    {
        var psi = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(app, "EVRANOHost.exe"));
        if (arg != null) psi.ArgumentList.Add(arg);
        psi.Environment["XDG_DATA_HOME"] = xdg;
        using var p = Process.Start(psi);
        Stream input = p.StandardInput.BaseStream, output = p.StandardOutput.BaseStream;
        var run = Task.Run(() =>
        {
            var replies = new List<string>();
            try
            {
                foreach (string m in messages)
                {
                    byte[] data = Encoding.UTF8.GetBytes(m);
                    input.Write(BitConverter.GetBytes(data.Length));
                    input.Write(data);
                    input.Flush();
                    byte[] len = new byte[4];
                    output.ReadExactly(len);
                    byte[] reply = new byte[BitConverter.ToInt32(len)];
                    output.ReadExactly(reply);
                    replies.Add(Encoding.UTF8.GetString(reply));
                }
            }
            catch (EndOfStreamException) { }
            input.Close();
            p.WaitForExit();
            return replies;
        });
        if (!run.Wait(TimeSpan.FromSeconds(60))) { p.Kill(); throw new TimeoutException("host gave no answer"); }
        return (run.Result, p.ExitCode);
    }

    // A value of an info file ("" where it has none).
    static string Info(string file, string name) => Regex.Match(File.ReadAllText(file), "\"" + name + "\":\"?(\\w+)").Groups[1].Value;

    [Fact]
    public void Relay_AddsTokenAndCaller_ToEachMessage()
    {
        Host(null, "{}"); // starts the app, which then runs
        string token = Info(info, "token");

        var (replies, exit) = Host("chrome-extension://abcdefghijklmnop/", "{\"cmd\":\"open\",\"url\":\"a\"}", "{ \"cmd\":\"close\" }");
        Assert.Equal(0, exit);
        Assert.Equal(new[]
        {
            "{\"ok\":true,\"got\":{\"token\":\"" + token + "\",\"cmd\":\"open\",\"url\":\"a\",\"caller\":\"chrome-extension://abcdefghijklmnop/\"}}",
            "{\"ok\":true,\"got\":{\"token\":\"" + token + "\",\"cmd\":\"close\",\"caller\":\"chrome-extension://abcdefghijklmnop/\"}}",
        }, replies);

        // An argument that fails the caller rules is not passed on; an empty message adds no comma.
        Assert.Equal("{\"ok\":true,\"got\":{\"token\":\"" + token + "\",\"caller\":\"\"}}", Host("chrome-extension://a b/", "{}").Replies.Single());
    }

    [Fact]
    public void Hello_WithNoApp_ReportsNotRunning_AndStartsNothing()
    {
        var (replies, exit) = Host(null, "{\"cmd\":\"hello\"}");
        Assert.Equal(new[] { "{\"ok\":false,\"error\":\"EVRANO isn't running\"}" }, replies);
        Assert.Equal(0, exit);
        Assert.False(File.Exists(info));
    }

    [Fact]
    public void Start_WhenNotRunning_WithStaleInfo_LaunchesAppWithTray_AndRelays()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(info));
        File.WriteAllText(info, "{\"port\":1,\"token\":\"stale\"}"); // nothing listens there

        string reply = Host(null, "{\"cmd\":\"open\"}").Replies.Single();
        Assert.Equal("{\"ok\":true,\"got\":{\"token\":\"" + Info(info, "token") + "\",\"cmd\":\"open\",\"caller\":\"\"}}", reply);
        Assert.EndsWith("EVRANO.exe\0--tray\0", File.ReadAllText("/proc/" + Info(info, "pid") + "/cmdline"));
    }

    [Fact]
    public void Portable_UsesDataFolderBesideHost()
    {
        File.WriteAllText(Path.Combine(app, "portable.txt"), "");
        string reply = Host(null, "{\"cmd\":\"open\"}").Replies.Single();
        string portableInfo = Path.Combine(app, "data", "ipc.json");
        Assert.Equal("{\"ok\":true,\"got\":{\"token\":\"" + Info(portableInfo, "token") + "\",\"cmd\":\"open\",\"caller\":\"\"}}", reply);
        Assert.False(File.Exists(info));
    }

    [Fact]
    public void Errors_WithoutApp_MissingOrBrokenExe_AndEmptyFrame()
    {
        File.Delete(Path.Combine(app, "EVRANO.exe"));
        Assert.Equal(new[] { "{\"ok\":false,\"error\":\"EVRANO.exe not found next to EVRANOHost.exe\"}" },
            Host(null, "{\"cmd\":\"open\"}").Replies);

        var (replies, exit) = Host(null, "");
        Assert.Empty(replies);
        Assert.Equal(0, exit);

        // A stale info file is dropped before the launch, and one that never comes up is reported.
        Directory.CreateDirectory(Path.GetDirectoryName(info));
        File.WriteAllText(info, "{\"port\":1,\"token\":\"stale\"}");
        File.WriteAllText(Path.Combine(app, "EVRANO.exe"), "not a program");
        Assert.Equal(new[] { "{\"ok\":false,\"error\":\"EVRANO didn't start\"}" }, Host(null, "{\"cmd\":\"open\"}").Replies);
        Assert.False(File.Exists(info));
    }

    [Fact]
    public void Errors_FromRunningApp_BadMessage_AndAnswerTooLarge()
    {
        string big = "{\"cmd\":\"open\",\"pad\":\"" + new string('x', 1024 * 1000) + "\"}";
        var (replies, _) = Host(null, "{\"cmd\":\"open\"}", "[1,2]", big, "{\"cmd\":\"again\"}");
        Assert.StartsWith("{\"ok\":true,", replies[0]);
        Assert.Equal("{\"ok\":false,\"error\":\"Bad message\"}", replies[1]);
        Assert.Equal("{\"ok\":false,\"error\":\"Answer too large\"}", replies[2]);
        Assert.Contains("\"cmd\":\"again\"", replies[3]);
    }
}
