using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace NeoTree.Core.Updates;

/// <summary>
/// Vertrauenskette des Updates: Vor jeder Auswertung eines Versionsangebots wird die Signatur der
/// <c>latest.json</c> (<c>latest.json.sig</c>, base64, ECDSA-P256) mit dem fest einkompilierten
/// Schlüssel geprüft. Ohne den passenden privaten Schlüssel kann kein Update untergeschoben werden.
/// Es existiert bewusst KEIN Override per Setting.
/// </summary>
public static class ManifestSignature
{
    /// <summary>
    /// Der öffentliche Schlüssel (PEM) – fest einkompiliert; der private Gegenpart liegt offline.
    /// </summary>
    public const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEPJYvDVCkzCIrQR1gN7REYnqaNv8k\n" +
        "RwmFj/dQOAxkL28J4bBgIUfW/ArIh96Tz6eI7PdjQnpWec8yz4Vi6XSopw==\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// true = Signatur gültig. Erwartet ECDSA + SHA-256 mit DER-kodierter Signatur (RFC 3279).
    /// </summary>
    public static bool Verify(ReadOnlySpan<byte> manifest, string signatureBase64, string publicKeyPem = PublicKeyPem)
    {
        if (string.IsNullOrWhiteSpace(signatureBase64)) return false;
        byte[] sig;
        try { sig = Convert.FromBase64String(signatureBase64.Trim()); }
        catch (FormatException) { return false; }
        // A DER ECDSA P-256 signature is a sequence of two integers and stays well under 80 bytes.
        // Lengths outside 8..80 are refused before any key is imported.
        if (sig.Length is < 8 or > 80) return false;
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportFromPem(publicKeyPem);
            // Only a 256-bit key is accepted, so a PEM for another curve fails here instead of
            // verifying.
            if (ec.KeySize != 256) return false;
            // The signature covers the raw downloaded bytes. The manifest must be passed exactly
            // as received, not re-encoded from a string.
            return ec.VerifyData(manifest, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException)
        {
            // Malformed PEM or DER both end up as false, so callers see one outcome for every bad
            // input.
            return false;
        }
    }

    /// <summary>
    /// Lädt Manifest UND Signatur vom Server und liefert das Manifest nur bei gültiger Signatur, sonst
    /// InvalidData. Beide werden ohne Cache (no-cache) geholt.
    /// </summary>
    public static async Task<string> FetchVerifiedAsync(HttpClient http, string url, CancellationToken ct = default)
    {
        var manifest = await GetBytesAsync(http, url, ct).ConfigureAwait(false);
        string signature;
        try
        {
            // EnsureSuccessStatusCode throws HttpRequestException for a missing .sig file. That
            // becomes a rejection, never an unsigned accept.
            var raw = await GetBytesAsync(http, url + ".sig", ct).ConfigureAwait(false);
            signature = Encoding.ASCII.GetString(raw);
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidDataException("Die Update-Liste ist nicht signiert – Update abgelehnt.", ex);
        }
        if (!Verify(manifest, signature)) throw new InvalidDataException("Die Signatur der Update-Liste ist ungültig – Update abgelehnt.");
        // Text is decoded only after verification, from the same bytes that were checked.
        return Encoding.UTF8.GetString(manifest);
    }

    private static async Task<byte[]> GetBytesAsync(HttpClient http, string url, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A declared length above 8 MiB (8,388,608 bytes) is refused before the body is read.
        if (response.Content.Headers.ContentLength is > 8 * 1024 * 1024) throw new InvalidDataException("Update-Liste zu groß.");
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }
}
