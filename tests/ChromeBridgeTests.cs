/*
 * Tests ChromeBridge.exe by running it under Mono and sending it one length-prefixed JSON message
 * on standard input. Each test first writes job files named after a fresh token, then checks the
 * reply and which files were renamed or written. Every instance gets its own temporary data
 * folder, which Dispose deletes. The static constructor must run before any instance, because it
 * reads the job folder's relative path once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

// Each test runs ChromeBridge.exe under Mono, as the browser does, with its own data folder.
public class ChromeBridgeTests : IDisposable {
    private const string Refused = "{\"ok\":false}";
    private static readonly string JobDirectory;
    private readonly string data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly string token = Guid.NewGuid().ToString("N");
    private readonly string baseName;

    static ChromeBridgeTests() {
        // Mono takes the local application data folder from XDG_DATA_HOME: with "/", JobDirectory
        // is the job folder's path below any data folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", "/");
        // Reads the private static field by reflection, while XDG_DATA_HOME is "/", so that
        // prefixing a data folder gives that folder's copy of the job path.
        JobDirectory = (string)Type.GetType("ChromeBridge, ChromeBridge").GetField("JobDirectory", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    }

    public ChromeBridgeTests() {
        // The child process inherits this variable, so the bridge finds its jobs under this
        // instance's data folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Directory.CreateDirectory(data + JobDirectory);
        baseName = Path.Combine(data + JobDirectory, token);
    }

    public void Dispose() => Directory.Delete(data, true);

    /// <summary>
    /// The four-byte length prefix is in this machine's byte order. For example, a 10-byte body
    /// becomes 14 bytes.
    /// </summary>
    private static byte[] Frame(string json) {
        byte[] body = Encoding.UTF8.GetBytes(json);
        return BitConverter.GetBytes(body.Length).Concat(body).ToArray();
    }

    private static string Run(byte[] input) {
        var start = new ProcessStartInfo("mono", "ChromeBridge.exe") {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
        };
        using (Process process = Process.Start(start)) {
            process.StandardInput.BaseStream.Write(input, 0, input.Length);
            process.StandardInput.Close();
            var output = new MemoryStream();
            process.StandardOutput.BaseStream.CopyTo(output);
            byte[] reply = output.ToArray();
            // The reply's prefix must equal its body length exactly, so a reply that is cut short
            // or has extra bytes fails here.
            Assert.Equal(reply.Length - 4, BitConverter.ToInt32(reply, 0));
            return Encoding.UTF8.GetString(reply, 4, reply.Length - 4);
        }
    }

    private string Send(string action, string extra = "") {
        return Run(Frame("{\"token\":\"" + token + "\",\"action\":\"" + action + "\"" + extra + "}"));
    }

    /// <summary>
    /// Backdating the write time lets a test put a file just inside or just outside the bridge's
    /// age limit.
    /// </summary>
    private void Write(string extension, string json, int secondsOld) {
        File.WriteAllText(baseName + extension, json);
        File.SetLastWriteTimeUtc(baseName + extension, DateTime.UtcNow.AddSeconds(-secondsOld));
    }

    [Fact]
    public void ClaimRenamesRequestAndRepliesWithIt() {
        Write(".request", "{\"url\":\"https://example.com/\"}", 60);
        Assert.Equal("{\"url\":\"https://example.com/\",\"ok\":true}", Send("claim"));
        Assert.False(File.Exists(baseName + ".request"));
        Assert.True(File.Exists(baseName + ".claimed"));
    }

    [Theory]
    [InlineData(",\"ok\":true", "completed")]
    [InlineData(",\"ok\":false", "failed")]
    [InlineData("", "failed")]
    public void CompleteRenamesClaimAndLeavesReceipt(string ok, string receipt) {
        // At 170 seconds old the claim is still accepted; at 190 seconds it is refused.
        Write(".claimed", "{}", 170);
        Assert.Equal("{\"ok\":true}", Send("complete", ok));
        Assert.True(File.Exists(baseName + ".complete"));
        Assert.Equal(receipt, File.ReadAllText(baseName + ".result"));
    }

    [Fact]
    public void StaleOrMissingFilesAreRefused() {
        Assert.Equal(Refused, Send("claim"));
        Write(".request", "{}", 70);
        Assert.Equal(Refused, Send("claim"));
        Write(".request", "{}", 0);
        Assert.Equal("{\"ok\":true}", Send("claim"));
        // Refused because the first claim already renamed the request to .claimed.
        Assert.Equal(Refused, Send("claim"));
        Write(".claimed", "{}", 190);
        Assert.Equal(Refused, Send("complete", ",\"ok\":true"));
        // A refused completion leaves the stale claim where it was.
        Assert.True(File.Exists(baseName + ".claimed"));
    }

    [Fact]
    public void MalformedMessagesAreRefused() {
        // Each input would claim a request if its rule were missing.
        string json = "{\"token\":\"" + token + "\",\"action\":\"claim\",\"x\":\"#\"}";
        string escape = "../" + token.Substring(3);
        Write(".request", "{}", 0);
        File.WriteAllText(Path.Combine(data + JobDirectory, escape + ".request"), "{}");
        byte[] invalidUtf8 = Frame(json), shortBody = Frame(json);
        // Overwrites the '#' byte near the end with 0xff, which is not valid UTF-8.
        invalidUtf8[invalidUtf8.Length - 3] = 0xff;
        // Raises the length prefix by one, so the body is one byte shorter than the prefix says.
        shortBody[0]++;
        var inputs = new[] {
            new byte[4], Frame(json.PadRight(16385)), invalidUtf8, shortBody,
            Frame(json.Replace(token, escape)), Frame(json.Replace("claim", "remove")),
        };
        foreach (byte[] input in inputs) Assert.Equal(Refused, Run(input));
    }
}
