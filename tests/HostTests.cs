/*
 * Runs the built host end to end: Start launches it under mono with a private XDG_DATA_HOME,
 * writes the given bytes to its standard input and collects the exit code, raw standard output and
 * standard error. Frame builds the 4-byte length prefix plus UTF-8 body that the host reads, and
 * Reply checks and strips that prefix from what comes back. Send joins these for a well-formed
 * request and asserts the fields every successful reply must carry. xUnit makes a new instance for
 * each test, so each test gets an empty data folder of its own, and Dispose removes it afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

/// <summary>
/// Each test starts the built Program.exe under mono as the browser does (one framed request on
/// standard input, one framed reply read back), with XDG_DATA_HOME at a fresh temporary folder.
/// </summary>
public class HostTests : IDisposable
{
    /// <summary>
    /// Single throws if the test assembly has no "ProgramExe" metadata entry or has more than one,
    /// so every test in the class fails before any process starts.
    /// </summary>
    private static readonly string ProgramExe = typeof(HostTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ProgramExe").Value;

    /// <summary>
    /// Initialized once per test instance, so no test sees state files left by another.
    /// </summary>
    private readonly string dataHome = Directory.CreateTempSubdirectory("host-tests-").FullName;

    /// <summary>
    /// Path where the host is expected to keep coordination state under XDG_DATA_HOME; tests read
    /// and seed this file directly.
    /// </summary>
    private string StatePath => Path.Combine(dataHome, "DynoHubSecurityHost", "coord_cache.json");

    /// <summary>
    /// The recursive delete needs a directory at this path, which is why the self-test failure test
    /// puts one back.
    /// </summary>
    public void Dispose() => Directory.Delete(dataHome, true);

    private sealed record Run(int Exit, byte[] Stdout, string Stderr);

    /// <summary>
    /// arg is an optional command-line flag. tpm sets CNG_STUB_TPM=1 in the child's environment,
    /// and the TPM identity test relies on it.
    /// </summary>
    private Run Start(byte[] stdin, string arg = null, bool tpm = false)
    {
        var psi = new ProcessStartInfo("mono")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.ArgumentList.Add(ProgramExe);
        if (arg != null) psi.ArgumentList.Add(arg);
        psi.Environment["XDG_DATA_HOME"] = dataHome;
        if (tpm) psi.Environment["CNG_STUB_TPM"] = "1";
        using var proc = Process.Start(psi);
        // Standard error and output are both drained asynchronously before any input is written,
        // so a child blocked on a full pipe cannot stall the test.
        var stderr = proc.StandardError.ReadToEndAsync();
        var stdout = new MemoryStream();
        // Copying BaseStream keeps raw bytes; the binary length prefix of the reply would not
        // survive a text reader.
        var copy = proc.StandardOutput.BaseStream.CopyToAsync(stdout);
        proc.StandardInput.BaseStream.Write(stdin);
        // Closing input gives the host end of stream, which the empty-input and short-body tests
        // depend on.
        proc.StandardInput.Close();
        // Output is fully copied before the exit code is read, so a reply written just before exit
        // is not lost.
        copy.Wait();
        proc.WaitForExit();
        return new Run(proc.ExitCode, stdout.ToArray(), stderr.Result);
    }

    /// <summary>
    /// The length is passed separately so tests can send a prefix that disagrees with the body:
    /// Frame(10, "{}") yields a prefix declaring 10 bytes followed by only 2. BitConverter uses
    /// machine byte order.
    /// </summary>
    private static byte[] Frame(int length, string body)
    {
        return BitConverter.GetBytes(length).Concat(Encoding.UTF8.GetBytes(body)).ToArray();
    }

    private static JsonElement Reply(Run run)
    {
        Assert.True(run.Stdout.Length >= 4, "no framed reply; stderr: " + run.Stderr);
        // The prefix must equal the exact number of bytes after it, which also proves the host
        // wrote exactly one reply.
        Assert.Equal(run.Stdout.Length - 4, BitConverter.ToInt32(run.Stdout, 0));
        // AsMemory(4) skips the prefix so only the JSON body is parsed.
        return JsonDocument.Parse(run.Stdout.AsMemory(4)).RootElement;
    }

    private JsonElement Send(string json, bool tpm = false)
    {
        // Uses the UTF-8 byte count, not the string length, because non-ASCII text such as "ü"
        // takes two bytes for one character.
        var run = Start(Frame(Encoding.UTF8.GetByteCount(json), json), tpm: tpm);
        Assert.Equal(0, run.Exit);
        var reply = Reply(run);
        Assert.True(reply.GetProperty("ok").GetBoolean());
        Assert.Equal("1.1.0", reply.GetProperty("hostVersion").GetString());
        // Every reply must give the same value under hardwareId and tpmId.
        Assert.Equal(reply.GetProperty("hardwareId").GetString(), reply.GetProperty("tpmId").GetString());
        return reply;
    }

    [Fact]
    public void SelfTest_PrintsIdentityAndA64ByteSignature()
    {
        // In self-test mode the host gets no input and prints one unframed JSON object, so
        // standard output is parsed directly.
        var run = Start(Array.Empty<byte>(), "--self-test");
        Assert.Equal(0, run.Exit);
        var line = JsonDocument.Parse(run.Stdout).RootElement;
        Assert.True(line.GetProperty("ok").GetBoolean());
        Assert.Equal(line.GetProperty("hardwareId").GetString(), line.GetProperty("tpmId").GetString());
        Assert.Equal("CNG_SOFTWARE", line.GetProperty("keyProtection").GetString());
        Assert.False(line.GetProperty("tpmPresent").GetBoolean());
        // A DER-encoded SubjectPublicKeyInfo for a P-256 key is 91 bytes long.
        Assert.Equal(91, Convert.FromBase64String(line.GetProperty("publicKeySpki").GetString()).Length);
        // 64 bytes is the fixed-width r and s pair of a P-256 signature, 32 bytes each.
        Assert.Equal(64, line.GetProperty("signatureLength").GetInt32());
        Assert.Equal("1.1.0", line.GetProperty("hostVersion").GetString());
    }

    [Fact]
    public void SelfTest_FailureGoesToStandardErrorWithExit1()
    {
        // Putting a file where the data folder belongs leaves the host unable to create its state
        // directory, which must make the self-test fail.
        Directory.Delete(dataHome, true);
        File.WriteAllText(dataHome, "a file where the data folder should be");
        try
        {
            var run = Start(Array.Empty<byte>(), "--self-test");
            Assert.Equal(1, run.Exit);
            Assert.Empty(run.Stdout);
            Assert.NotEmpty(run.Stderr.Trim());
        }
        finally
        {
            // Restores a directory so Dispose's recursive delete succeeds.
            File.Delete(dataHome);
            Directory.CreateDirectory(dataHome);
        }
    }

    [Fact]
    public void Identity_IsKeptAcrossRunsAndHashesMachineIdWithPublicKey()
    {
        var first = Send("{\"action\":\"get_tpm_id\"}");
        var second = Send("{\"action\":\"get_tpm_id\"}");
        string id = first.GetProperty("hardwareId").GetString();
        string spki = first.GetProperty("publicKeySpki").GetString();
        Assert.Equal(id, second.GetProperty("hardwareId").GetString());
        Assert.Equal(spki, second.GetProperty("publicKeySpki").GetString());
        Assert.Equal("CNG_SOFTWARE", first.GetProperty("keyProtection").GetString());
        Assert.False(first.GetProperty("tpmPresent").GetBoolean());

        // No MachineGuid in the registry here, so the machine ID is the machine name.
        string hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            "DYNO-HW-V51|WIN-" + Environment.MachineName.ToUpperInvariant() + "|" + spki)), 0, 8);
        // The first 8 hash bytes give 16 hex digits split into four groups of four:
        // "0123456789ABCDEF" becomes DYNO-CNG-0123-4567-89AB-CDEF.
        Assert.Equal("DYNO-CNG-" + string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(4 * i, 4))), id);
    }

    [Fact]
    public void Identity_IsTheDefaultReplyWithoutActionForUnknownActionAndForSignWithoutMessage()
    {
        string id = Send("{\"action\":\"get_tpm_id\"}").GetProperty("hardwareId").GetString();
        // An empty message counts the same as a missing one, and both fall back to the identity
        // reply.
        foreach (var request in new[] { "{}", "{\"action\":\"nope\"}", "{\"action\":\"sign\",\"message\":\"\"}", "{\"action\":\"sign\"}" })
        {
            var reply = Send(request);
            Assert.Equal(id, reply.GetProperty("hardwareId").GetString());
            Assert.True(reply.TryGetProperty("publicKeySpki", out _), request);
            // No signature property proves that none of these requests was signed.
            Assert.False(reply.TryGetProperty("signature", out _), request);
        }
    }

    [Fact]
    public void Identity_ComesFromTheTpmWhenOneIsPresent()
    {
        var first = Send("{\"action\":\"get_tpm_id\"}", tpm: true);
        Assert.Equal("TPM_HARDWARE", first.GetProperty("keyProtection").GetString());
        Assert.True(first.GetProperty("tpmPresent").GetBoolean());
        Assert.StartsWith("DYNO-TPM-", first.GetProperty("hardwareId").GetString());
        // A request with no action, under the same stub, returns the same TPM identity.
        Assert.Equal(first.GetProperty("hardwareId").GetString(), Send("{}", tpm: true).GetProperty("hardwareId").GetString());
    }

    [Fact]
    public void Sign_SignatureVerifiesAgainstThePublicKey()
    {
        // The non-ASCII characters check that the host signs the message's UTF-8 bytes.
        const string message = "challenge-ünïcode-42";
        var reply = Send("{\"action\":\"sign\",\"message\":\"" + message + "\"}");
        byte[] signature = Convert.FromBase64String(reply.GetProperty("signature").GetString());
        Assert.Equal(64, signature.Length);
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(reply.GetProperty("publicKeySpki").GetString()), out _);
        // P1363 format is the fixed 64-byte layout asserted above. The next line checks that a
        // different message fails to verify.
        Assert.True(ecdsa.VerifyData(Encoding.UTF8.GetBytes(message), signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        Assert.False(ecdsa.VerifyData(Encoding.UTF8.GetBytes("other"), signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    [Fact]
    public void CoordState_IsNullWithoutFileForNonObjectAndUnderAnotherHardwareId()
    {
        Assert.Equal(JsonValueKind.Null, Send("{\"action\":\"get_coord_state\"}").GetProperty("coordState").ValueKind);
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
        // A JSON array, and an object stamped with a different hardware ID, must both read back as
        // no state.
        foreach (var saved in new[] { "[1,2]", "{\"hardwareId\":\"DYNO-CNG-0000-0000-0000-0000\",\"tabs\":1}" })
        {
            File.WriteAllText(StatePath, saved);
            Assert.Equal(JsonValueKind.Null, Send("{\"action\":\"get_coord_state\"}").GetProperty("coordState").ValueKind);
        }
    }

    [Fact]
    public void SetCoordState_SavesTheObjectWithHostFieldsAndReplacesItAtomically()
    {
        long before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The client-supplied hardwareId and updatedAt are forged on purpose; the saved file must
        // hold the host's values instead.
        var reply = Send("{\"action\":\"set_coord_state\",\"state\":{\"tabs\":2,\"hardwareId\":\"forged\",\"updatedAt\":5}}");
        string id = reply.GetProperty("hardwareId").GetString();
        // The reply carries exactly these four properties, in this order, and does not echo the
        // state.
        Assert.Equal(new[] { "ok", "tpmId", "hardwareId", "hostVersion" }, reply.EnumerateObject().Select(p => p.Name));
        var saved = JsonDocument.Parse(File.ReadAllText(StatePath)).RootElement;
        Assert.Equal(2, saved.GetProperty("tabs").GetInt32());
        Assert.Equal(id, saved.GetProperty("hardwareId").GetString());
        // updatedAt is host time in Unix milliseconds, taken between the test's two clock
        // readings.
        Assert.InRange(saved.GetProperty("updatedAt").GetInt64(), before, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        Send("{\"action\":\"set_coord_state\",\"state\":{\"tabs\":3}}");
        // After a replacement no ".tmp" sibling of the state file may remain.
        Assert.False(File.Exists(StatePath + ".tmp"));
        var read = Send("{\"action\":\"get_coord_state\"}").GetProperty("coordState");
        Assert.Equal(3, read.GetProperty("tabs").GetInt32());
        // The host restamps hardwareId even when the new state omits it.
        Assert.Equal(id, read.GetProperty("hardwareId").GetString());
    }

    [Fact]
    public void SetCoordState_WithoutAnObjectWritesNothingAndStillAnswersOk()
    {
        foreach (var request in new[] { "{\"action\":\"set_coord_state\",\"state\":\"text\"}", "{\"action\":\"set_coord_state\",\"state\":[1]}", "{\"action\":\"set_coord_state\"}" })
            Send(request);
        // Non-object or missing state must not even create the data directory.
        Assert.False(Directory.Exists(Path.GetDirectoryName(StatePath)));
    }

    [Fact]
    public void Lease_IsGrantedThenDeniedInsideTtlThenGrantedAfterIt()
    {
        Send("{\"action\":\"set_coord_state\",\"state\":{\"tabs\":2}}");
        long before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var first = Send("{\"action\":\"acquire_heartbeat_lease\"}");
        Assert.True(first.GetProperty("granted").GetBoolean());
        var state = first.GetProperty("coordState");
        Assert.Equal(2, state.GetProperty("tabs").GetInt32());
        Assert.Equal(first.GetProperty("hardwareId").GetString(), state.GetProperty("hardwareId").GetString());
        long leaseAt = state.GetProperty("lastLeaseAt").GetInt64();
        Assert.InRange(leaseAt, before, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        // Snapshot of the file, used to prove that a denied lease rewrites nothing.
        string file = File.ReadAllText(StatePath);
        var denied = Send("{\"action\":\"acquire_heartbeat_lease\"}");
        Assert.False(denied.GetProperty("granted").GetBoolean());
        Assert.Equal(leaseAt, denied.GetProperty("coordState").GetProperty("lastLeaseAt").GetInt64());
        Assert.Equal(file, File.ReadAllText(StatePath));

        // With ttlMs of 1, the earlier lease has expired by the time this process has started, so
        // it is granted again with a later timestamp.
        var after = Send("{\"action\":\"acquire_heartbeat_lease\",\"ttlMs\":1}");
        Assert.True(after.GetProperty("granted").GetBoolean());
        Assert.True(after.GetProperty("coordState").GetProperty("lastLeaseAt").GetInt64() > leaseAt);
    }

    [Fact]
    public void Framing_EmptyInputEndsWithExit0AndNoOutput()
    {
        // Input that ends before any frame gives a clean exit with nothing written.
        var run = Start(Array.Empty<byte>());
        Assert.Equal(0, run.Exit);
        Assert.Empty(run.Stdout);
    }

    /// <summary>
    /// A zero length, a negative length and 1048577 (one byte over 1 MiB) are rejected even with a
    /// valid body. The error is still sent as a framed reply, with exit code 1.
    /// </summary>
    [Theory]
    [InlineData(0)]
    [InlineData(-1)]
    [InlineData(1048577)]
    public void Framing_BadLengthIsAnswered(int length)
    {
        var run = Start(Frame(length, "{}"));
        Assert.Equal(1, run.Exit);
        // Compares the exact raw JSON, so the property order and the message text are both fixed.
        Assert.Equal("{\"ok\":false,\"error\":\"Invalid message length\"}", Reply(run).GetRawText());
    }

    [Fact]
    public void Framing_ShortBodyIsAnsweredUnexpectedEof()
    {
        // The prefix claims 10 bytes, but only 2 follow before input closes.
        var run = Start(Frame(10, "{}"));
        Assert.Equal(1, run.Exit);
        Assert.Equal("Unexpected EOF", Reply(run).GetProperty("error").GetString());
    }
}
