/*
 * Fetches and checks update metadata in two steps, and the second relies on the first.
 * FetchPointerAsync downloads a channel pointer and requires that it names the requested game,
 * platform and channel. It also requires an Ed25519 signature from a key id listed in the options'
 * trusted keys. FetchReleaseAsync then takes that pointer and hashes the raw manifest bytes
 * against its signed SHA-256 before parsing. Both fetches share GetAsync's transport check and
 * error mapping, which turns network, timeout, HTTP and JSON failures into UpdateException codes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace ZaldaLor.Updater.Manifests;

/// <summary>
/// Reads the feed (<see cref="FeedLayout"/>): the channel pointer, trusted by its Ed25519 signature, then the
/// manifest, trusted by its SHA-256 matching the signed pointer.
/// </summary>
public sealed class ManifestClient(HttpClient http, ILogger<ManifestClient> logger)
{
    public async Task<ChannelPointer> FetchPointerAsync(UpdaterOptions options, string gameId, CancellationToken ct)
    {
        var uri = FeedLayout.ChannelUri(Feed(options), gameId, options.Platform, options.Channel);
        var pointer = Parse<ChannelPointer>(await GetAsync(uri, ct), uri);

        // Rejects a validly shaped pointer fetched for a different request, before any signature
        // work.
        if (pointer.GameId != gameId || pointer.Platform != options.Platform || pointer.Channel != options.Channel)
            throw new UpdateException(UpdateErrorCode.ManifestInvalid, $"{uri} describes another game, platform or channel.");

        var signature = pointer.Signature
            ?? throw new UpdateException(UpdateErrorCode.SignatureInvalid, $"{uri} is not signed.");
        // The signature's key id selects the public key; an id missing from TrustedKeys fails even
        // if the signature itself is sound.
        if (!options.TrustedKeys.TryGetValue(signature.KeyId, out var key))
            throw new UpdateException(UpdateErrorCode.SignatureInvalid, $"{uri} is signed by unknown key '{signature.KeyId}'.");
        // The signature covers the fields rebuilt by SignedPayload, not the JSON bytes, so field
        // order and formatting in the file do not matter.
        if (!Verify(key, SignedPayload(pointer), signature.Value))
            throw new UpdateException(UpdateErrorCode.SignatureInvalid, $"{uri} has an invalid signature.");

        return pointer;
    }

    public async Task<(ReleaseManifest Manifest, byte[] Bytes)> FetchReleaseAsync(
        UpdaterOptions options, ChannelPointer pointer, CancellationToken ct)
    {
        var uri = FeedLayout.ManifestUri(Feed(options), pointer.GameId, pointer.Platform, pointer.Version);
        var bytes = await GetAsync(uri, ct);

        // Hashes the exact bytes before parsing, so a manifest is trusted only through the signed
        // pointer; the comparison is ordinal on lowercase hex.
        var sha = Convert.ToHexStringLower(SHA256.HashData(bytes));
        if (sha != pointer.ManifestSha256)
            throw new UpdateException(UpdateErrorCode.HashMismatch, $"{uri} does not match the signed channel pointer.");

        var manifest = Parse<ReleaseManifest>(bytes, uri);
        // Even with a matching hash, the parsed identity must agree with the pointer.
        if (manifest.GameId != pointer.GameId || manifest.Platform != pointer.Platform || manifest.Version != pointer.Version)
            throw new UpdateException(UpdateErrorCode.ManifestInvalid, $"{uri} disagrees with its channel pointer.");
        return (manifest, bytes);
    }

    /// <summary>The bytes the pointer's signature covers: game id, platform, channel, version and manifest sha256, joined by newlines.</summary>
    public static byte[] SignedPayload(ChannelPointer pointer) => Encoding.UTF8.GetBytes(
        string.Join('\n', pointer.GameId, pointer.Platform, pointer.Channel, pointer.Version, pointer.ManifestSha256));

    /// <summary>Only https, or plain http to this machine, may carry update data.</summary>
    public static void RequireTrustedTransport(Uri uri)
    {
        // A loopback http address, such as a feed on localhost, passes; http to any other host and
        // every other scheme throw.
        if (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)) return;
        throw new UpdateException(UpdateErrorCode.UntrustedTransport, $"{uri.Scheme}://{uri.Authority} is not a trusted transport.");
    }

    /// <summary>
    /// A null base address throws FeedNotConfigured, so both fetches fail before any request when
    /// no feed is set.
    /// </summary>
    private static Uri Feed(UpdaterOptions options) => options.FeedBaseUri
        ?? throw new UpdateException(UpdateErrorCode.FeedNotConfigured, "No update feed is configured (ZALDALOR_FEED_URL).");

    private async Task<byte[]> GetAsync(Uri uri, CancellationToken ct)
    {
        // Checked before every request, for pointer and manifest alike.
        RequireTrustedTransport(uri);
        logger.LogInformation("Fetching {Uri}", uri);
        HttpResponseMessage response;
        try
        {
            response = await http.GetAsync(uri, ct);
        }
        catch (HttpRequestException ex)
        {
            // HttpRequestException becomes Network, keeping the original as the inner exception.
            throw new UpdateException(UpdateErrorCode.Network, $"The update feed is unreachable: {ex.Message}", ex);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // A cancellation the caller did not ask for is HttpClient's own timeout and becomes
            // Timeout; a caller-requested cancellation passes through unchanged.
            throw new UpdateException(UpdateErrorCode.Timeout, $"The update feed did not answer in time: {ex.Message}", ex);
        }

        using (response)
        {
            // Any non-success status, not only 404, is reported as FileMissing with the numeric
            // code.
            if (!response.IsSuccessStatusCode)
                throw new UpdateException(UpdateErrorCode.FileMissing, $"{uri} is not on the update host (HTTP {(int)response.StatusCode}).");
            return await response.Content.ReadAsByteArrayAsync(ct);
        }
    }

    private static T Parse<T>(byte[] bytes, Uri uri)
    {
        try
        {
            // A document that deserializes to null is treated like malformed JSON and becomes
            // ManifestInvalid.
            return JsonSerializer.Deserialize<T>(bytes, UpdaterJson.Options)
                ?? throw new JsonException("empty document");
        }
        catch (JsonException ex)
        {
            throw new UpdateException(UpdateErrorCode.ManifestInvalid, $"{uri} is not valid: {ex.Message}", ex);
        }
    }

    private static bool Verify(string publicKey, byte[] payload, string signature)
    {
        try
        {
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(Convert.FromBase64String(publicKey)));
            verifier.BlockUpdate(payload, 0, payload.Length);
            // Both key and signature are base64.
            return verifier.VerifySignature(Convert.FromBase64String(signature));
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            // Malformed key or signature encodings count as an invalid signature instead of
            // escaping as exceptions.
            return false;
        }
    }
}
