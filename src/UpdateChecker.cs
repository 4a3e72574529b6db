/*
 * Fetches a small JSON manifest for the preview channel and validates it. It reports the manifest
 * as an update only when its build stamp sorts after the stamp embedded in the running assembly's
 * informational version. Both stamps must match the same fixed-width digit pattern, so a plain
 * ordinal string comparison orders them. OpenDownload hands the manifest's URL to the shell and is
 * only reached with a manifest that CheckAsync returned.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace AnyConnectAssistant;

internal sealed record UpdateManifest(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("build")] string Build,
    [property: JsonPropertyName("download_url")] string DownloadUrl,
    [property: JsonPropertyName("channel")] string Channel);

internal static class UpdateChecker
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(12) };
    private static readonly Uri ManifestUrl = new("https://download.vpn-provider.example/updates/preview/windows.json");
    private static readonly Regex BuildPattern = new(@"\d{8}T\d{6}Z", RegexOptions.Compiled);

    /// <summary>
    /// Empty when the informational version contains no match; CurrentVersion then shows unknown
    /// and CheckAsync refuses to compare.
    /// </summary>
    public static string CurrentBuild =>
        BuildPattern.Match(Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "").Value;
    public static string CurrentVersion => "0.1.0-preview." + (CurrentBuild.Length > 0 ? CurrentBuild : "unknown");

    public static async Task<UpdateManifest?> CheckAsync()
    {
        using var response = await Client.GetAsync(ManifestUrl, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // Reading headers only lets an oversized declared body be rejected before it is
        // downloaded; a missing Content-Length is null and passes this check.
        if (response.Content.Headers.ContentLength is > 65536) throw new InvalidDataException("更新信息异常，请稍后重试。");
        var manifest = await response.Content.ReadFromJsonAsync<UpdateManifest>();
        if (manifest is null || !BuildPattern.IsMatch(manifest.Build) || manifest.Channel != "preview" ||
            !Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out var downloadUrl) || downloadUrl.Scheme != Uri.UriSchemeHttps ||
            downloadUrl.Host != "download.vpn-provider.example")
            throw new InvalidDataException("更新信息无效，请稍后重试。");
        if (CurrentBuild.Length == 0)
            throw new InvalidDataException("当前版本缺少构建编号，请重新安装预览版。");
        // Equal builds give zero and return null, so the same build is never offered as an update.
        return string.CompareOrdinal(manifest.Build, CurrentBuild) > 0 ? manifest : null;
    }

    public static void OpenDownload(UpdateManifest manifest) =>
        Process.Start(new ProcessStartInfo(manifest.DownloadUrl) { UseShellExecute = true });
}
