using System.Net.Http.Json;
using System.Security.Cryptography;
using api.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace api.Tests;

/// <summary>
/// One program for the tests of the "api" collection, which run one after another: they share its
/// static data folder and chosen hash file. HOME and XDG_DATA_HOME point at a temporary folder
/// before anything reads the data folder.
/// </summary>
public sealed class ApiFixture : IDisposable
{
    public string Home { get; }
    internal WebApplicationFactory<Program> Factory { get; }
    public HttpClient Client { get; }

    public ApiFixture()
    {
        Home = Directory.CreateTempSubdirectory("api-tests-").FullName;
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("PORTABLE_MODE", null);
        Environment.SetEnvironmentVariable("SES_OUTBOX", Path.Combine(Home, "outbox"));
        Factory = new WebApplicationFactory<Program>();
        Client = Factory.CreateClient();
    }

    public string DataPath => DataPathHelper.GetDataPath();

    /// <summary>A folder under HOME with hit.png, whose MD5 the returned lists hold, and miss.png.</summary>
    public (string Folder, string Hit, string HitMd5) MediaFolder()
    {
        string folder = Directory.CreateDirectory(Path.Combine(Home, "media-" + Guid.NewGuid().ToString("N"))).FullName;
        string hit = Path.Combine(folder, "hit.png");
        File.WriteAllBytes(hit, Png());
        File.WriteAllBytes(Path.Combine(folder, "miss.png"), Png());
        return (folder, hit, Convert.ToHexString(MD5.HashData(File.ReadAllBytes(hit))));
    }

    /// <summary>A PNG signature followed by bytes of its own, so no two files share a checksum.</summary>
    public static byte[] Png() => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, .. Guid.NewGuid().ToByteArray()];

    public async Task ChooseHashFile(string name, string content)
    {
        string path = Path.Combine(Home, Guid.NewGuid().ToString("N") + name);
        await File.WriteAllTextAsync(path, content);
        await ChooseHashFile(path);
    }

    public async Task ChooseHashFile(string path)
    {
        var response = await Client.PostAsJsonAsync("api/Scan/savefilepath", new { value = path });
        Assert.True(await response.Content.ReadFromJsonAsync<bool>());
    }

    /// <summary>Clears the chosen hash file the way the code allows, through SaveFilePath(null).</summary>
    public void ForgetHashFile()
    {
        using var scope = Factory.Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<ScanningService>().SaveFilePath(null!);
    }

    public Task<HttpResponseMessage> CustomScan(string folder, string query = "") =>
        Client.PostAsJsonAsync("api/Scan/customscan/" + Guid.NewGuid() + query, new { value = folder });

    public void Dispose()
    {
        Client.Dispose();
        Factory.Dispose();
        Directory.Delete(Home, true);
    }
}

[CollectionDefinition("api")]
public class ApiCollection : ICollectionFixture<ApiFixture>
{
}
