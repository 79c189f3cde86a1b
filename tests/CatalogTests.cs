/*
 * Tests for the release path: signed catalogs in both schema versions, artifact downloads,
 * bundled-suite installs, the per-component store and suite retention. Catalog tests sign the
 * exact UTF-8 bytes of hand-built JSON with a fresh P-256 key, and edit the text before signing,
 * so content rules rather than the signature must catch each change. Download and bundle tests
 * derive sizes and SHA-256 hashes from the bytes they really serve, break one of them, and check
 * both the CatalogException code and that files on disk stayed as they were. Each test works in
 * its own TempDir.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using static TalneVio.App.Core.Tests.Bytes;

namespace TalneVio.App.Core.Tests;

public class ReleaseCatalogTests
{
    /// <summary>
    /// A 64-character lowercase hex string, the length of a SHA-256 digest; every catalog entry
    /// shares it, so these tests never rely on hashes matching real bytes.
    /// </summary>
    private static readonly string Hash = new('a', 64);
    private const string Releases = "https://files.school.example/talnevio-app/releases/";

    /// <summary>
    /// Version 1 shape: each component is one flat object carrying url, size, sha256 and publisher
    /// side by side, with no transport block and no compression field.
    /// </summary>
    private static string Schema1()
    {
        string Entry(string version, string file) =>
            $$"""{"version":"{{version}}","url":"{{Releases}}{{file}}","size":10,"sha256":"{{Hash}}","authenticodePublisher":"TalneVio","minimumLauncherVersion":"1.0.0","revoked":false}""";
        // The space before each literal closing brace is needed, because with two dollar signs
        // three closing braces in a row would not compile. Four component keys are present, and
        // the last uses a four-part version and an msi file.
        return $$"""{"schemaVersion":1,"sequence":3,"publishedAtUtc":"2026-01-01T00:00:00+00:00","components":{"launcher":{{Entry("1.2.3", "l.exe")}},"minecraft-codebuilder":{{Entry("1.2.3", "m.exe")}},"parsec-zerotier":{{Entry("1.2.3", "p.exe")}},"minecraft-education":{{Entry("1.21.0.0", "e.msi")}} } }""";
    }

    /// <summary>
    /// Version 2 shape: each entry splits into a transport, which is what gets downloaded and has
    /// its own size, hash and compression, and a payload, which is what lands on disk. Three
    /// entries are brotli with transport size 5 against payload size 10; the msi entry is identity
    /// with both sizes 10.
    /// </summary>
    private static string Schema2()
    {
        string Entry(string version, string file, string compression, int transportSize) =>
            $$"""{"version":"{{version}}","transport":{"url":"{{Releases}}{{file}}","size":{{transportSize}},"sha256":"{{Hash}}","compression":"{{compression}}"},"payload":{"size":10,"sha256":"{{Hash}}","authenticodePublisher":"TalneVio"},"minimumLauncherVersion":"0.2.0","revoked":false}""";
        return $$"""{"schemaVersion":2,"sequence":3,"publishedAtUtc":"2026-01-01T00:00:00+00:00","components":{"launcher":{{Entry("1.2.3", "l.exe.br", "brotli", 5)}},"minecraft-codebuilder":{{Entry("1.2.3", "m.exe.br", "brotli", 5)}},"parsec-zerotier":{{Entry("1.2.3", "p.exe.br", "brotli", 5)}},"minecraft-education":{{Entry("1.21.0.0", "e.msi", "identity", 10)}} } }""";
    }

    /// <summary>
    /// ECDSA over SHA-256 in the DER sequence format, base64 encoded; it signs the bytes exactly as
    /// given, so any later edit to them must fail verification.
    /// </summary>
    private static string Sign(ECDsa key, byte[] bytes) =>
        Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

    /// <summary>
    /// Each verifier checks the signature and parses its own schema; Normalize then maps the result
    /// into the shared CatalogManifest shape that the assertions read.
    /// </summary>
    private static CatalogManifest VerifyAndNormalize(int schema, byte[] bytes, string signature, string publicKeyPem) =>
        schema == 1
            ? ReleaseCatalogVerifier.Normalize(new ReleaseCatalogVerifier(publicKeyPem).Verify(bytes, signature))
            : ReleaseCatalogV2Verifier.Normalize(new ReleaseCatalogV2Verifier(publicKeyPem).Verify(bytes, signature));

    /// <summary>
    /// Worked case for version 1: the flat url, size 10 and hash become a transport with
    /// compression identity and the payload's size, while size, hash and publisher also form the
    /// payload. Version 2 keeps its declared brotli transport of size 5.
    /// </summary>
    [Fact]
    public void VerifiesAndNormalizesBothSchemas()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pem = key.ExportSubjectPublicKeyInfoPem();
        var v1 = Encoding.UTF8.GetBytes(Schema1());
        var v2 = Encoding.UTF8.GetBytes(Schema2());

        var first = VerifyAndNormalize(1, v1, Sign(key, v1), pem).Components["launcher"];
        var second = VerifyAndNormalize(2, v2, Sign(key, v2), pem).Components["launcher"];

        Assert.Equal(new ReleaseTransport(Releases + "l.exe", 10, Hash, "identity"), first.Transport);
        Assert.Equal(new ReleasePayload(10, Hash, "TalneVio"), first.Payload);
        Assert.Equal(new ReleaseTransport(Releases + "l.exe.br", 5, Hash, "brotli"), second.Transport);
        Assert.Equal("1.2.3", second.Version);
    }

    /// <summary>
    /// Only the first row signs with a different key. Every other row edits the JSON and then signs
    /// the edited bytes with the right key, so the signature passes and the content rules alone
    /// must reject it: a duplicated property, an unknown property, a renamed component key, a
    /// version with a leading zero, a brotli transport made as large as its payload, and an empty
    /// publisher.
    /// </summary>
    [Theory]
    [InlineData(1, null, null, "CATALOG_SIGNATURE_INVALID")]
    [InlineData(1, "\"sequence\":3", "\"sequence\":3,\"sequence\":4", "CATALOG_JSON_INVALID")]
    [InlineData(1, "\"revoked\":false", "\"revoked\":false,\"extra\":1", "CATALOG_JSON_INVALID")]
    [InlineData(1, "\"launcher\":", "\"launcher2\":", "CATALOG_COMPONENTS_INVALID")]
    [InlineData(1, "\"version\":\"1.2.3\"", "\"version\":\"01.2.3\"", "CATALOG_COMPONENT_INVALID")]
    [InlineData(2, "\"size\":5", "\"size\":10", "CATALOG_COMPONENT_INVALID")]
    [InlineData(2, "\"authenticodePublisher\":\"TalneVio\"", "\"authenticodePublisher\":\"\"", "CATALOG_COMPONENT_INVALID")]
    public void RefusesCatalogsThatAreNotExactlyWhatWasSigned(int schema, string? find, string? replacement, string code)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var json = schema == 1 ? Schema1() : Schema2();
        // string.Replace changes every occurrence, so a fragment shared by several entries, such
        // as the version or the transport size, is edited in all of them.
        var bytes = Encoding.UTF8.GetBytes(find is null ? json : json.Replace(find, replacement));
        var signature = Sign(find is null ? other : key, bytes);

        var error = Assert.Throws<CatalogException>(() => VerifyAndNormalize(schema, bytes, signature, key.ExportSubjectPublicKeyInfoPem()));
        Assert.Equal(code, error.Code);
    }
}

public class ArtifactDownloaderTests
{
    /// <summary>
    /// 5000 bytes cycling through 0 to 6; the repetition lets brotli shrink it, so the transport is
    /// much smaller than the payload.
    /// </summary>
    private static readonly byte[] Payload = Enumerable.Range(0, 5000).Select(i => (byte)(i % 7)).ToArray();

    /// <summary>
    /// Sizes and hashes default to the true values of the bytes served; each optional argument lets
    /// one test break exactly one of them.
    /// </summary>
    private static CatalogComponent Component(byte[] transport, string compression, long? transportSize = null, string? payloadSha = null) =>
        new("1.2.3",
            new ReleaseTransport("https://files.school.example/talnevio-app/releases/a.exe.br", transportSize ?? transport.Length, Sha(transport), compression),
            new ReleasePayload(Payload.Length, payloadSha ?? Sha(Payload), "TalneVio"), "1.0.0", false);

    private static HttpClient Serving(byte[] body) =>
        new(new StubHandler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }));

    [Theory]
    [InlineData("brotli")]
    [InlineData("identity")]
    public async Task DownloadsAndVerifiesTheArtifact(string compression)
    {
        using var dir = new TempDir();
        var transport = compression == "brotli" ? Brotli(Payload) : Payload;
        var destination = dir.Combine("downloads", "a.exe");
        var progress = new Collected<DownloadProgress>();
        var stages = new List<ArtifactTransferStage>();
        byte[]? validated = null;

        await new ArtifactDownloader(Serving(transport)).DownloadAsync(
            Component(transport, compression), destination, progress,
            (path, _) => { validated = File.ReadAllBytes(path); return Task.CompletedTask; },
            (stage, _) => { stages.Add(stage); return Task.CompletedTask; },
            CancellationToken.None);

        Assert.Equal(Payload, File.ReadAllBytes(destination));
        Assert.Equal(Payload, validated);
        Assert.Equal(100, progress[^1].Percent);
        Assert.Equal(compression == "brotli"
            ? [ArtifactTransferStage.Decompressing, ArtifactTransferStage.Verifying]
            : [ArtifactTransferStage.Verifying], stages);
        // A single file in the folder shows that no partial or temporary file was left beside the
        // destination.
        Assert.Single(Directory.GetFiles(dir.Combine("downloads")));
    }

    /// <summary>
    /// Three single faults: every served byte inverted, which keeps the length but breaks the
    /// transport hash; a declared transport size one byte above what is served; and a payload hash
    /// of 64 zeros that cannot match the decompressed bytes.
    /// </summary>
    [Theory]
    [InlineData("transport-hash", "ARTIFACT_TRANSPORT_HASH_INVALID")]
    [InlineData("transport-size", "ARTIFACT_TRANSPORT_SIZE_HEADER_INVALID")]
    [InlineData("payload-hash", "ARTIFACT_PAYLOAD_HASH_INVALID")]
    public async Task LeavesTheDestinationAloneOnAMismatch(string fault, string code)
    {
        using var dir = new TempDir();
        var transport = Brotli(Payload);
        var component = Component(transport, "brotli",
            transportSize: fault == "transport-size" ? transport.Length + 1 : null,
            payloadSha: fault == "payload-hash" ? new string('0', 64) : null);
        var served = fault == "transport-hash" ? transport.Select(b => (byte)~b).ToArray() : transport;
        // The destination already holds known text, so the test can show that a failed download
        // never overwrote it.
        var destination = dir.Write("downloads/a.exe", "previous");

        var error = await Assert.ThrowsAsync<CatalogException>(() => new ArtifactDownloader(Serving(served))
            .DownloadAsync(component, destination, null, Bytes.Done, null, CancellationToken.None));

        Assert.Equal(code, error.Code);
        Assert.Equal("previous", File.ReadAllText(destination));
        Assert.Single(Directory.GetFiles(dir.Combine("downloads")));
    }
}

public class BundleTests
{
    private static readonly string Revision = new('a', 40);

    private static (string Json, Dictionary<string, byte[]> Resources) Bundle()
    {
        var resources = new Dictionary<string, byte[]>();
        // Each entry's payload is 4096 copies of one fill byte; its brotli form is stored in the
        // map under the resource name and described by the transport block, and the raw form by
        // the payload block.
        string Entry(string fileName, string resourceName, byte fill)
        {
            var payload = Enumerable.Repeat(fill, 4096).ToArray();
            var transport = resources[resourceName] = Brotli(payload);
            return $$"""{"version":"1.0.0","sourceRevision":"{{Revision}}","fileName":"{{fileName}}","resourceName":"{{resourceName}}","transport":{"size":{{transport.Length}},"sha256":"{{Sha(transport)}}","compression":"brotli"},"payload":{"size":4096,"sha256":"{{Sha(payload)}}","authenticodePublisher":"TalneVio"} }""";
        }
        var json = $$"""{"schemaVersion":1,"suiteVersion":"1.2.3","components":{"minecraft-codebuilder":{{Entry("MinecraftCodeBuilderBridge.exe", BundleManifestParser.MinecraftResourceName, 1)}},"parsec-zerotier":{{Entry(BundleManifestParser.NewParsecFileName, BundleManifestParser.NewParsecResourceName, 2)}} } }""";
        return (json, resources);
    }

    [Fact]
    public async Task InstallsRecordsAndSnapshotsTheBundledSuite()
    {
        using var dir = new TempDir();
        var (json, resources) = Bundle();
        var manifest = BundleManifestParser.Parse(Encoding.UTF8.GetBytes(json), developmentChannel: false);
        var launcher = dir.Write("versions/1.2.3/TalneVioApp.exe", "launcher");
        var store = new SuiteStore(dir.Combine("components"));
        var verified = new List<string?>();

        // Resources are opened from the in-memory map by name, and the verification callback
        // records the publisher it is asked to check for each component.
        var state = await new BundleInstaller(store).InstallAsync(manifest, "1.2.3", launcher,
            name => new MemoryStream(resources[name]),
            (_, publisher, _) => { verified.Add(publisher); return Task.CompletedTask; },
            null, CancellationToken.None);

        Assert.Equal(Enumerable.Repeat((byte)2, 4096), File.ReadAllBytes(dir.Combine("components", "parsec-zerotier", "1.0.0", BundleManifestParser.NewParsecFileName)));
        Assert.Equal(["TalneVio", "TalneVio"], verified);
        Assert.Equal(state.Launcher.Sha256, (await store.ReadAsync())!.Launcher.Sha256);
        // A snapshot for version 1.2.3 is saved and read back; saving a different launcher hash
        // under the same version must then fail, since a saved version snapshot may not change.
        await store.SaveSnapshotAsync(state);
        Assert.Equal("1.2.3", (await store.ReadVersionAsync("1.2.3"))!.SuiteVersion);
        var changed = state with { Launcher = state.Launcher with { Sha256 = new string('0', 64) } };
        Assert.Equal("SUITE_IMMUTABLE_VERSION_CHANGED", (await Assert.ThrowsAsync<CatalogException>(() => store.SaveSnapshotAsync(changed))).Code);
    }

    [Fact]
    public async Task ACorruptResourceActivatesNothing()
    {
        using var dir = new TempDir();
        var (json, resources) = Bundle();
        // Flipping every bit of byte 10 in the compressed resource makes it disagree with the
        // manifest's transport hash.
        resources[BundleManifestParser.NewParsecResourceName][10] ^= 0xFF;
        var store = new SuiteStore(dir.Combine("components"));

        var error = await Assert.ThrowsAsync<CatalogException>(() => new BundleInstaller(store).InstallAsync(
            BundleManifestParser.Parse(Encoding.UTF8.GetBytes(json), false), "1.2.3", dir.Write("versions/1.2.3/TalneVioApp.exe", "launcher"),
            name => new MemoryStream(resources[name]), (_, _, _) => Task.CompletedTask, null, CancellationToken.None));

        Assert.Equal("BUNDLE_TRANSPORT_INVALID", error.Code);
        Assert.Null(await store.ReadAsync());
        // Directory.GetFiles throws for a missing folder, so this also requires the version folder
        // to exist, while holding no files.
        Assert.Empty(Directory.GetFiles(dir.Combine("components", "parsec-zerotier", "1.0.0")));
    }

    /// <summary>
    /// Rows: an unexpected component key fails the whole manifest; an uppercase revision, whose
    /// fragment matches both entries, fails a component; an empty publisher fails on the production
    /// channel but parses on the development channel, where the expected code is null.
    /// </summary>
    [Theory]
    [InlineData("\"parsec-zerotier\"", "\"parsec-other\"", false, "BUNDLE_MANIFEST_INVALID")]
    [InlineData("\"sourceRevision\":\"aaaa", "\"sourceRevision\":\"AAAA", false, "BUNDLE_COMPONENT_INVALID")]
    [InlineData("\"authenticodePublisher\":\"TalneVio\"", "\"authenticodePublisher\":\"\"", false, "BUNDLE_COMPONENT_INVALID")]
    [InlineData("\"authenticodePublisher\":\"TalneVio\"", "\"authenticodePublisher\":\"\"", true, null)]
    public void ParsesOnlyTheExpectedBundle(string find, string replacement, bool developmentChannel, string? code)
    {
        var bytes = Encoding.UTF8.GetBytes(Bundle().Json.Replace(find, replacement));
        // Record.Exception yields null when parsing succeeds, so a null code means no exception at
        // all.
        var error = Record.Exception(() => BundleManifestParser.Parse(bytes, developmentChannel));
        Assert.Equal(code, (error as CatalogException)?.Code);
    }
}

public class ComponentStoreTests
{
    private static CatalogComponent Component(byte[] payload) =>
        new("1.0.0", new ReleaseTransport("https://files.school.example/talnevio-app/releases/b.exe", payload.Length, Sha(payload), "identity"),
            new ReleasePayload(payload.Length, Sha(payload), "TalneVio"), "1.0.0", false);

    [Fact]
    public async Task RecordsTheCurrentComponent()
    {
        using var dir = new TempDir();
        var store = new ComponentStore(dir.Path);
        var executable = dir.Write("minecraft-codebuilder/1.0.0/Bridge.exe", "bridge");

        await store.ActivateAsync("minecraft-codebuilder", Component("bridge"u8.ToArray()), executable);
        var current = await store.ReadCurrentAsync("minecraft-codebuilder");

        Assert.Equal(new InstalledComponent("1.0.0", Sha("bridge"u8.ToArray()), executable), current);
        // IsValidAsync compares the file's present hash with the recorded one, so rewriting the
        // file makes the record invalid.
        Assert.True(await store.IsValidAsync(current!));
        File.WriteAllText(executable, "tampered");
        Assert.False(await store.IsValidAsync(current!));
    }

    [Fact]
    public async Task IgnoresAnEmptyRecordOrOnePointingOutsideItsComponent()
    {
        using var dir = new TempDir();
        var store = new ComponentStore(dir.Path);
        // This folder only starts with the component's name, so a path check on the string prefix
        // alone would accept it; the store must not.
        var foreign = dir.Write("minecraft-codebuilder-old/1.0.0/Bridge.exe", "bridge");

        await store.ActivateAsync("minecraft-codebuilder", Component("bridge"u8.ToArray()), foreign);

        Assert.Null(await store.ReadCurrentAsync("minecraft-codebuilder"));
        dir.Write("minecraft-codebuilder/current.json", "{}");
        Assert.Null(await store.ReadCurrentAsync("minecraft-codebuilder"));
    }
}

public class SuiteRetentionTests
{
    private static SuiteState Suite(TempDir dir, string version, char hash)
    {
        var sha = new string(hash, 64);
        var revision = new string('b', 40);
        return new SuiteState(1, version,
            new SuiteLauncherState(version, sha, dir.Write($"versions/{version}/TalneVioApp.exe", "x")),
            new()
            {
                ["minecraft-codebuilder"] = new(version, revision, sha, dir.Write($"components/minecraft-codebuilder/{version}/MinecraftCodeBuilderBridge.exe", "x")),
                ["parsec-zerotier"] = new(version, revision, sha, dir.Write($"components/parsec-zerotier/{version}/TalneVio-connect.exe", "x"))
            });
    }

    /// <summary>
    /// Worked case: 1.0.0 and 1.2.0 are recorded healthy, while 1.1.0 only exists on disk. After
    /// the second recording the two healthy suites remain and 1.1.0 is removed, unless one of its
    /// paths is reported running, in which case it stays.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task KeepsTwoHealthySuitesAndPrunesTheRest(bool oldSuiteRunning)
    {
        using var dir = new TempDir();
        var first = Suite(dir, "1.0.0", 'a');
        var second = Suite(dir, "1.1.0", 'b');
        var third = Suite(dir, "1.2.0", 'c');
        var retention = new SuiteRetention(dir.Combine("state"), dir.Combine("versions"), dir.Combine("components"));
        bool Running(string path) => oldSuiteRunning && path.Contains("1.1.0");

        await retention.RecordHealthyAsync(first, null, Running);
        Assert.True(Directory.Exists(dir.Combine("versions", "1.1.0")));

        await retention.RecordHealthyAsync(third, null, Running);

        Assert.True(Directory.Exists(dir.Combine("versions", "1.0.0")));
        Assert.True(Directory.Exists(dir.Combine("components", "parsec-zerotier", "1.2.0")));
        Assert.Equal(oldSuiteRunning, Directory.Exists(dir.Combine("versions", second.SuiteVersion)));
        Assert.Equal(oldSuiteRunning, Directory.Exists(dir.Combine("components", "minecraft-codebuilder", "1.1.0")));
    }

    /// <summary>
    /// The history file stops partway through a JSON object; recording a healthy suite must replace
    /// it with a readable history holding only the new suite, rather than fail.
    /// </summary>
    [Fact]
    public async Task RewritesATruncatedHistory()
    {
        using var dir = new TempDir();
        var history = dir.Write("state/suite-history.json", "{\"schemaVersion\":1,\"suites\":[{\"SchemaVersion\":1,");
        var suite = Suite(dir, "1.0.0", 'a');

        await new SuiteRetention(dir.Combine("state"), dir.Combine("versions"), dir.Combine("components")).RecordHealthyAsync(suite, null, _ => false);

        Assert.Equal("1.0.0", System.Text.Json.JsonSerializer.Deserialize<SuiteHistory>(File.ReadAllText(history))!.Suites.Single().SuiteVersion);
    }
}
