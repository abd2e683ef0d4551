using System.Net;
using System.Security.Cryptography;
using System.Text;
using NeoTree.Core.Updates;

namespace NeoTree.Core.Tests;

public sealed class UpdateTests
{
    const string Sha = "ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef0123456789";

    static string Manifest(string version = "1.2.0", string commit = "e6b790d.77", string sha = Sha,
        string url = "https://example.test/neotree.zip", bool asObject = false)
    {
        var program = $$$"""{"version":"{{{version}}}","commit":"{{{commit}}}","built_at":"2026-12-01T10:00:00Z","files":{"exe":{"sha256":"{{{sha}}}","archive_url":"{{{url}}}","size":1234} } }""";
        return asObject
            ? $$$"""{"programs":{"NeoTree":{{{program}}}}}"""
            : $$$"""{"programs":[{"name":"Other","version":"9.9.9"},{{{program.Insert(1, "\"name\":\"neotree\",")}}}]}""";
    }

    [Fact]
    public void Evaluate_OffersNewerVersion()
    {
        var offer = UpdateCheck.Evaluate(Manifest(), "1.1.0+e6b790d");

        Assert.NotNull(offer);
        Assert.Equal("1.2.0", offer.Version);
        Assert.Equal("1.2.0", offer.Label);
        Assert.Equal("https://example.test/neotree.zip", offer.DownloadUrl);
        Assert.Equal(Sha.ToLowerInvariant(), offer.Sha256);
        Assert.Equal(1234, offer.Size);
        Assert.Equal(new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero), offer.BuiltAt);
        Assert.NotNull(UpdateCheck.Evaluate(Manifest(asObject: true), "1.1.0"));
    }

    [Fact]
    public void Evaluate_SameVersionComparesCommits()
    {
        Assert.Null(UpdateCheck.Evaluate(Manifest(), "1.2.0+e6b790d"));
        Assert.Null(UpdateCheck.Evaluate(Manifest(), "1.2.0"));
        Assert.Null(UpdateCheck.Evaluate(Manifest(), "1.3.0+e6b790d"));

        var offer = UpdateCheck.Evaluate(Manifest(), "1.2.0+a1b2c3d");
        Assert.Equal("1.2.0 (e6b790d)", offer?.Label);
    }

    [Fact]
    public void Evaluate_RefusesOffersWithoutHashOrHttps()
    {
        Assert.Null(UpdateCheck.Evaluate(Manifest(sha: ""), "1.0.0"));
        Assert.Null(UpdateCheck.Evaluate(Manifest(url: "http://example.test/neotree.zip"), "1.0.0"));
        Assert.Null(UpdateCheck.Evaluate("""{"programs":[{"name":"Other","version":"9.9.9"}]}""", "1.0.0"));
    }

    [Fact]
    public void Versions_CompareAndSplit()
    {
        Assert.True(UpdateCheck.CompareVersions("1.10.0", "1.9.9") > 0);
        Assert.Equal(0, UpdateCheck.CompareVersions("1.2", "1.2.0"));
        Assert.True(UpdateCheck.CompareVersions("1.2.0", "1.2.0-beta") > 0);
        Assert.True(UpdateCheck.CompareVersions("1.2.0-rc10", "1.2.0-rc2") < 0);
        Assert.Equal(("1.2.3", "a+b"), UpdateCheck.SplitInformational(" 1.2.3+a+b "));
        Assert.Equal("e6b790d", UpdateCheck.SourceCommit("e6b790d.1234"));
    }

    [Fact]
    public void Verify_AcceptsOnlyTheKeysOwnSignature()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pem = key.ExportSubjectPublicKeyInfoPem();
        var data = Encoding.UTF8.GetBytes(Manifest());
        var sig = Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

        Assert.True(ManifestSignature.Verify(data, sig, pem));
        Assert.False(ManifestSignature.Verify(data.Append((byte)' ').ToArray(), sig, pem));
        Assert.False(ManifestSignature.Verify(data, sig));
        Assert.False(ManifestSignature.Verify(data, "", pem));
        Assert.False(ManifestSignature.Verify(data, "not base64!", pem));

        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        var otherSig = Convert.ToBase64String(other.SignData(data, HashAlgorithmName.SHA384, DSASignatureFormat.Rfc3279DerSequence));
        Assert.False(ManifestSignature.Verify(data, otherSig, other.ExportSubjectPublicKeyInfoPem()));
    }

    sealed class FakeServer(Dictionary<string, string> files) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests.Add(request);
            return Task.FromResult(files.TryGetValue(request.RequestUri!.ToString(), out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    [Fact]
    public async Task FetchVerified_RefusesUnsignedAndBadlySignedManifests()
    {
        const string url = "https://example.test/latest.json";
        var unsigned = new FakeServer(new() { [url] = Manifest() });
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => ManifestSignature.FetchVerifiedAsync(new HttpClient(unsigned), url));
        Assert.Contains("nicht signiert", ex.Message);
        Assert.All(unsigned.Requests, r => Assert.True(r.Headers.CacheControl?.NoCache));

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var sig = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(Manifest()), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        var badlySigned = new FakeServer(new() { [url] = Manifest(), [url + ".sig"] = sig });
        ex = await Assert.ThrowsAsync<InvalidDataException>(() => ManifestSignature.FetchVerifiedAsync(new HttpClient(badlySigned), url));
        Assert.Contains("ungültig", ex.Message);
    }
}
