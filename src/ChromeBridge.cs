/*
 * Reads one length-prefixed JSON message from standard input, passes it to ProcessMessage and
 * writes one length-prefixed JSON reply to standard output. Each job is a set of files named by
 * its token, and each action moves a job forward by renaming a file: .request becomes .claimed on
 * claim, and .claimed becomes .complete with a .result receipt on complete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class ChromeBridge {
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Throws on invalid UTF-8, so a malformed message fails instead of having bytes silently
    /// replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    private static readonly string JobDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PC Tune-Up Wizard", "ChromeJobs");
    private const int MaxMessageBytes = 16384;

    public static void Main() {
        // Stays ok=false unless ProcessMessage returns, so any exception below still produces a
        // reply.
        var response = new Dictionary<string, object> { { "ok", false } };
        try {
            using (BinaryReader input = new BinaryReader(Console.OpenStandardInput())) {
                // BinaryReader reads the length as a little-endian 4-byte integer.
                int length = input.ReadInt32();
                if (length < 1 || length > MaxMessageBytes) throw new InvalidDataException();
                byte[] message = input.ReadBytes(length);
                // ReadBytes returns fewer bytes when the input ends early.
                if (message.Length != length) throw new EndOfStreamException();
                response = ProcessMessage(Json.Deserialize<Dictionary<string, object>>(Utf8.GetString(message)));
            }
        } catch (Exception) {
        }
        byte[] encoded = Utf8.GetBytes(Json.Serialize(response));
        using (BinaryWriter output = new BinaryWriter(Console.OpenStandardOutput())) {
            output.Write(encoded.Length);
            output.Write(encoded);
        }
    }

    private static Dictionary<string, object> ProcessMessage(Dictionary<string, object> message) {
        string token = message["token"] as string;
        // The anchored 32-character lowercase hex check keeps path characters out of the token
        // before it is joined to the directory.
        if (token == null || !Regex.IsMatch(token, "\\A[a-f0-9]{32}\\z")) throw new InvalidDataException();
        string baseName = Path.Combine(JobDirectory, token);
        string action = message["action"] as string;
        if (action == "claim") {
            string request = baseName + ".request";
            string claimed = baseName + ".claimed";
            // A missing file reports a write time of 1601, so its age is far above 65 seconds and
            // the claim is refused.
            if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(request)).TotalSeconds > 65) throw new InvalidDataException();
            // The rename removes the .request file, so a second claim with the same token fails.
            File.Move(request, claimed);
            Dictionary<string, object> job = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(claimed, Utf8));
            job["ok"] = true;
            return job;
        }
        if (action == "complete") {
            string claimed = baseName + ".claimed";
            if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(claimed)).TotalMinutes > 3) throw new InvalidDataException();
            File.Move(claimed, baseName + ".complete");
            string receipt = baseName + ".receipt";
            bool succeeded = message.TryGetValue("ok", out object ok) && ok is bool && (bool)ok;
            // The receipt is fully written before it is renamed to .result.
            File.WriteAllText(receipt, succeeded ? "completed" : "failed", Utf8);
            File.Move(receipt, baseName + ".result");
            return new Dictionary<string, object> { { "ok", true } };
        }
        throw new InvalidDataException();
    }
}
