using System.Net.Http;
using System.Text.Json;

namespace CALDEBEX.App.Services;

/// <summary>
/// The sidebar banner's remote piece: its image and the link a click opens.
/// </summary>
public sealed record AdvertisingContent(byte[] ImageBytes, string Link);

public interface IAdvertisingService
{
    /// <summary>Null when the manifest is missing, inactive or unreachable, or its image can't be had.</summary>
    Task<AdvertisingContent?> GetAdvertisingAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Reads a small JSON manifest ({"active": true, "image": "...", "link": "..."}) and downloads
/// the image it names; a relative image URL is taken from the manifest's own address.
/// </summary>
public sealed class AdvertisingService : IAdvertisingService
{
    private const string DefaultManifestUrl = "https://novedades.example/publicidad/manifest.json";

    private readonly string _manifestUrl;
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// CALDEBEX_ADS_URL, when set, names the manifest instead of the default address.
    /// </summary>
    public AdvertisingService()
        : this(Environment.GetEnvironmentVariable("CALDEBEX_ADS_URL") is { Length: > 0 } adsUrl ? adsUrl : DefaultManifestUrl)
    {
    }

    internal AdvertisingService(string manifestUrl)
    {
        _manifestUrl = manifestUrl;
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("CALDEBEX-App/1.0");
    }

    public async Task<AdvertisingContent?> GetAdvertisingAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var json = await _httpClient.GetStringAsync(_manifestUrl, cancellationToken);
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (!root.TryGetProperty("active", out var active) || active.ValueKind != JsonValueKind.True ||
                !root.TryGetProperty("image", out var image) || string.IsNullOrWhiteSpace(image.GetString()))
            {
                return null;
            }

            var imageUri = new Uri(new Uri(_manifestUrl), image.GetString());
            var imageBytes = await _httpClient.GetByteArrayAsync(imageUri, cancellationToken);
            var link = root.TryGetProperty("link", out var linkElement) ? linkElement.GetString() ?? string.Empty : string.Empty;
            return new AdvertisingContent(imageBytes, link);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            // A missing, malformed or unreachable manifest or image leaves the local banner in place.
            return null;
        }
    }
}
