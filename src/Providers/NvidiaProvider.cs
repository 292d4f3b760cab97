using System.Net.Http;
using System.Text.Json;
using FendeDor.Models;

namespace FendeDor.Providers;

public interface IDriverProvider
{
    Task<DriverSearchResult> FindPackagesAsync(CancellationToken token);
}

/// <summary>
/// Asks NVIDIA's driver lookup service for the newest Game Ready and Studio driver (DCH, WHQL) of
/// the target that MainViewModel.TargetDescription names: GeForce RTX 5090 on Windows 10 64-bit.
/// </summary>
public sealed class NvidiaProvider : IDriverProvider
{
    private const string lookupAddress = "https://gfwsl.geforce.com/services_toolkit/services/com/nvidia/services/AjaxDriverService.php";
    // psid/pfid: GeForce RTX 50 series / RTX 5090; osID 57: Windows 10 64-bit; languageCode 1042:
    // Korean. upCRD is appended per kind: 0 gives the Game Ready driver, 1 the Studio driver.
    private const string lookupQuery = "?func=DriverManualLookup&psid=131&pfid=1066&osID=57&languageCode=1042&beta=0&isWHQL=1&dltype=-1&dch=1&sort1=0&numberOfResults=1&upCRD=";
    private readonly HttpClient client;
    private readonly string lookup;

    public NvidiaProvider(HttpClient client) : this(client, new Uri(lookupAddress)) { }

    internal NvidiaProvider(HttpClient client, Uri lookup)
    {
        this.client = client;
        this.lookup = lookup.AbsoluteUri;
    }

    public async Task<DriverSearchResult> FindPackagesAsync(CancellationToken token)
    {
        var packages = new List<DriverPackage>();
        var warnings = new List<string>();
        var failures = 0;
        foreach (var (kind, studio) in new[] { ("Game Ready", 0), ("Studio", 1) })
        {
            try
            {
                var package = await findAsync(kind, studio, token).ConfigureAwait(false);
                if (package is null) warnings.Add($"{kind} 드라이버를 찾지 못했습니다.");
                else packages.Add(package);
            }
            catch (Exception exception) when (!token.IsCancellationRequested && exception is not OutOfMemoryException)
            {
                // A timeout surfaces as a cancellation that the caller did not ask for, and counts
                // as a failed lookup like any other.
                failures++;
                warnings.Add($"{kind} 드라이버 조회 실패 / {exception.Message}");
            }
        }
        if (failures == 2) throw new HttpRequestException(string.Join(" / ", warnings));
        return new(packages, warnings);
    }

    /// <summary>
    /// The answer holds IDS[0].downloadInfo with string fields, some of them URL-escaped, e.g.
    /// "Name": "GeForce%20Game%20Ready%20Driver". Success other than "1" or no IDS means none found.
    /// </summary>
    private async Task<DriverPackage?> findAsync(string kind, int studio, CancellationToken token)
    {
        using var response = await client.GetAsync(lookup + lookupQuery + studio, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"조회 서버 응답 오류 / {(int)response.StatusCode} {response.ReasonPhrase}", null, response.StatusCode);
        await using var body = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var document = await JsonDocument.ParseAsync(body, cancellationToken: token).ConfigureAwait(false);
        var root = document.RootElement;
        if (text(root, "Success") != "1" || !root.TryGetProperty("IDS", out var ids) || ids.ValueKind != JsonValueKind.Array || ids.GetArrayLength() == 0)
            return null;
        var info = ids[0].GetProperty("downloadInfo");
        if (text(info, "Success") is { } success && success != "1") return null;
        return new DriverPackage("nvidia", text(info, "ID") ?? "", text(info, "Name") ?? "", text(info, "Version") ?? "",
            text(info, "ReleaseDateTime") ?? "", kind, text(info, "LanguageName") ?? "", "DCH", text(info, "IsWHQL") == "1",
            text(info, "DownloadURLFileSize") ?? "", new Uri(text(info, "DownloadURL") ?? throw new JsonException("DownloadURL 없음")),
            new Uri(text(info, "DetailsURL") ?? throw new JsonException("DetailsURL 없음")), text(info, "OSName") ?? "");
    }

    private static string? text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? Uri.UnescapeDataString(value.GetString()!) : null;
}
