/*
 * Drives each front-end job through its HTTP routes on the shared fixture program: disclaimer,
 * hash-file choice, custom, quick and full scans, the stored report, details and status, report
 * email, opening a file location, cleanup, the position route, the message hub and Swagger. The
 * tests run one after another and share the data folder and chosen hash file, so each test that
 * scans first chooses its own list. Tests that set environment variables read by the geolocation,
 * email or file-opening paths restore them in finally blocks.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;

namespace api.Tests;

/// <summary>One test for each job of the front end, through the HTTP routes it calls.</summary>
[Collection("api")]
public class JobTests(ApiFixture api)
{
    private readonly HttpClient _client = api.Client;

    /// <summary>
    /// Prefixes the scan controller's route and reads the JSON answer as T.
    /// </summary>
    private async Task<T?> Get<T>(string route) => await _client.GetFromJsonAsync<T>("api/Scan/" + route);

    /// <summary>
    /// Chooses a .txt list holding only hit.png's MD5 and scans a new folder, so the stored results
    /// hold that single match.
    /// </summary>
    private async Task<(string Folder, string Hit)> ScanWithMatch()
    {
        var (folder, hit, md5) = api.MediaFolder();
        await api.ChooseHashFile(".txt", md5);
        var response = await api.CustomScan(folder);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (folder, hit);
    }

    [Fact]
    public async Task UserDisclaimer_IsTrueOnceAccepted()
    {
        // Removing the permissions file first makes the outcome independent of earlier runs.
        File.Delete(Path.Combine(api.DataPath, "userpermissions.txt"));
        Assert.False(await Get<bool>("checkuserdisclaimer"));
        Assert.True(await Get<bool>("saveuserdisclaimer"));
        Assert.True(await Get<bool>("checkuserdisclaimer"));
    }

    [Fact]
    public async Task SaveFilePath_KeepsOnlyAnExistingFileOfAnAllowedKind()
    {
        string chosen = Path.Combine(api.Home, "chosen.csv");
        string other = Path.Combine(api.Home, "other.exe");
        File.WriteAllText(chosen, "");
        File.WriteAllText(other, "");
        await api.ChooseHashFile(chosen);

        // An .exe and a missing .txt are each refused with false.
        foreach (var refused in new[] { other, Path.Combine(api.Home, "missing.txt") })
        {
            var response = await _client.PostAsJsonAsync("api/Scan/savefilepath", new { value = refused });
            Assert.False(await response.Content.ReadFromJsonAsync<bool>());
        }
        // The refusals leave the earlier choice in place.
        Assert.Equal(chosen, await _client.GetStringAsync("api/Scan/getexternalfiledetail"));
    }

    [Fact]
    public async Task CheckHashFiles_FindsAChosenFileOrInstalledDefaults()
    {
        // Both sources are cleared, so the check has nothing to find.
        api.ForgetHashFile();
        string installed = Path.Combine(api.DataPath, "resources", "api", "bin", "dist", "win");
        if (Directory.Exists(installed))
            Directory.Delete(installed, true);
        Assert.False(await Get<bool>("checkHashFiles"));

        Directory.CreateDirectory(installed);
        // An empty installed hashes.txt is enough to count.
        File.WriteAllText(Path.Combine(installed, "hashes.txt"), "");
        Assert.True(await Get<bool>("checkHashFiles"));
        Directory.Delete(installed, true);

        // An empty chosen file counts too, with no installed folder.
        await api.ChooseHashFile(".txt", "");
        Assert.True(await Get<bool>("checkHashFiles"));
    }

    [Fact]
    public async Task CustomScan_ReportsBySignatureTheFilesInAnMd5sumList()
    {
        var (folder, hit, md5) = api.MediaFolder();
        // hidden.dat holds hit.png's bytes under a name that hides its type.
        string hidden = Path.Combine(folder, "hidden.dat");
        File.Copy(hit, hidden);
        // An md5sum-style line, with an upper-cased checksum, a star and a name, followed by a
        // line with no hash.
        await api.ChooseHashFile(".txt", $"{md5.ToUpperInvariant()} *hit.png\nnot a hash\n");

        var response = await api.CustomScan(folder);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Both copies are found; the list is sorted so the comparison does not rest on scan order.
        Assert.Equal(new[] { hidden, hit }, (await response.Content.ReadFromJsonAsync<string[]>())!.Order());
        // A successful scan leaves its results, details and status as JSON in the data folder.
        foreach (var written in new[] { "result.json", "scandetails.json", "scanstatus.json" })
            Assert.True(File.Exists(Path.Combine(api.DataPath, written)), written);
    }

    [Fact]
    public async Task QuickScan_ReportsByExtensionTheFilesInTheUserProfile()
    {
        var (folder, hit, md5) = api.MediaFolder();
        File.Copy(hit, Path.Combine(folder, "hidden.dat"));
        string miss = Path.Combine(folder, "miss.png");
        string missMd5 = Convert.ToHexString(MD5.HashData(File.ReadAllBytes(miss)));
        // A CSV list with a header row, whose second data row puts miss.png's MD5 after the name.
        await api.ChooseHashFile(".csv", $"md5,name\n{md5},hit.png\nfaded.png,{missMd5}\n");

        var found = await Get<string[]>("quickscan/" + Guid.NewGuid());

        // Only the .png files are reported; hidden.dat has matching content but is not picked by
        // extension.
        Assert.Equal(new[] { hit, miss }, found!.Order());
    }

    [Fact]
    public async Task FullScan_StopsWhenCancelled()
    {
        var (_, _, md5) = api.MediaFolder();
        await api.ChooseHashFile(".txt", md5);
        string result = Path.Combine(api.DataPath, "result.json");
        // A known result file shows whether the cancelled scan overwrote it.
        File.WriteAllText(result, "[]");

        // Started without being awaited, so cancellation can be asked while it runs.
        var scan = _client.GetAsync("api/Scan/fullscan/" + Guid.NewGuid());
        var deadline = DateTime.UtcNow.AddMinutes(2);
        // Cancel is asked every 200 ms until the scan ends, within a two-minute bound.
        while (!scan.IsCompleted && DateTime.UtcNow < deadline)
        {
            Assert.True(await Get<bool>("cancelcurrentrequest"));
            await Task.WhenAny(scan, Task.Delay(200));
        }

        Assert.True(scan.IsCompleted, "the full scan did not stop");
        // The cancelled scan answers an empty list and leaves result.json as it was.
        Assert.Equal("[]", await (await scan).Content.ReadAsStringAsync());
        Assert.Equal("[]", File.ReadAllText(result));
    }

    [Fact]
    public async Task GetReport_ListsTheLastScansMatches()
    {
        var (_, hit) = await ScanWithMatch();

        var report = await Get<JsonElement[]>("getreport");

        // Exactly one entry, with camel-case property names.
        var entry = Assert.Single(report!);
        Assert.Equal("hit.png", entry.GetProperty("fileName").GetString());
        Assert.Equal(hit, entry.GetProperty("filePath").GetString());
    }

    [Fact]
    public async Task GetScanDetail_HoldsTheScansMachineAndPosition()
    {
        // Cleared in finally, so later scans run with no position.
        Environment.SetEnvironmentVariable("GEOLOCATOR_LATITUDE", "51.5072178");
        Environment.SetEnvironmentVariable("GEOLOCATOR_LONGITUDE", "-0.1275862");
        try
        {
            await ScanWithMatch();
        }
        finally
        {
            Environment.SetEnvironmentVariable("GEOLOCATOR_LATITUDE", null);
            Environment.SetEnvironmentVariable("GEOLOCATOR_LONGITUDE", null);
        }

        var details = await Get<JsonElement>("getscandetail");

        // Coordinates are kept to six decimals: 51.5072178 becomes 51.507218 and -0.1275862
        // becomes -0.127586.
        Assert.Equal(51.507218, details.GetProperty("geoLat").GetDouble());
        Assert.Equal(-0.127586, details.GetProperty("geoLon").GetDouble());
        Assert.False(string.IsNullOrEmpty(details.GetProperty("operatingSystem").GetString()));
        Assert.True(DateTime.TryParse(details.GetProperty("scanDate").GetString(), System.Globalization.CultureInfo.InvariantCulture, out _));
    }

    [Fact]
    public async Task GetScanStatus_TellsTheLastScansOutcome()
    {
        await ScanWithMatch();

        Assert.Equal("Scan Successful..!", await _client.GetStringAsync("api/Scan/getscanstatus"));

        // An empty folder path fails the scan with 500, and the status then records the failure.
        Assert.Equal(HttpStatusCode.InternalServerError, (await api.CustomScan("")).StatusCode);
        Assert.StartsWith("Download of configurational data is failed", await _client.GetStringAsync("api/Scan/getscanstatus"));
    }

    [Fact]
    public async Task SendReportEmail_DeliversTheReportWithLogoAndCsv()
    {
        var (_, hit) = await ScanWithMatch();
        // A fresh outbox, so the test can count only the messages it caused.
        string outbox = Path.Combine(api.Home, "outbox-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("SES_OUTBOX", outbox);

        Assert.True(await Get<bool>("sendreportemail/someone@example.com"));
        // An address with an encoded line feed and a further header is refused with false; the
        // single file in the outbox shows no message went out for it.
        Assert.False(await Get<bool>("sendreportemail/someone%0ABcc:%20other@example.com"));

        string message = File.ReadAllText(Assert.Single(Directory.GetFiles(outbox, "*.eml")));
        Assert.Contains("To: someone@example.com", message);
        Assert.Contains("Content-Type: text/html", message);
        // The HTML body refers to the logo by content ID, and a part carries that ID.
        Assert.Contains("cid:logo", message);
        Assert.Contains("Content-ID: <logo>", message);
        // The attachment's base64 runs from its filename to the next boundary, which begins with
        // two dashes; line breaks are removed before decoding.
        string attachment = message.Split("filename=\"CAP-Report.csv\"")[1].Split("--")[0];
        string csv = Encoding.UTF8.GetString(Convert.FromBase64String(attachment.Replace("\r", "").Replace("\n", "")));
        Assert.Contains(hit, csv);
    }

    [Fact]
    public async Task OpenScanFile_StartsTheFileManager_OrAnswers400()
    {
        string path = Environment.GetEnvironmentVariable("PATH")!;
        // A folder five levels above the test output folder, put on PATH later.
        string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs"));
        try
        {
            // With nothing to launch on PATH, the route answers 400 with a plain-text message.
            Environment.SetEnvironmentVariable("PATH", "/nonexistent");
            var refused = await _client.PostAsJsonAsync("api/Scan/openscanfile", new { value = "/tmp/x.png" });
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Equal("Could not open file location", await refused.Content.ReadAsStringAsync());

            // With that folder first on PATH, the route finds a program to launch and answers 200.
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
            var opened = await _client.PostAsJsonAsync("api/Scan/openscanfile", new { value = "/tmp/x.png" });
            Assert.Equal(HttpStatusCode.OK, opened.StatusCode);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public async Task DeleteHashFiles_RemovesTheDataFiles()
    {
        string[] files = ["userpermissions.txt", "result.json", "scanstatus.json", "scandetails.json"];
        foreach (var name in files)
            File.WriteAllText(Path.Combine(api.DataPath, name), "x");
        string updater = Directory.CreateDirectory(Path.Combine(api.DataPath, "cap-updater")).FullName;
        File.WriteAllText(Path.Combine(updater, "a.txt"), "x");
        // A read-only file inside cap-updater, which the route still removes with its folder.
        File.SetAttributes(Path.Combine(updater, "a.txt"), FileAttributes.ReadOnly);

        Assert.True(await Get<bool>("deletehashfiles"));

        Assert.All(files, name => Assert.False(File.Exists(Path.Combine(api.DataPath, name)), name));
        Assert.False(Directory.Exists(updater));
    }

    [Fact]
    public async Task DeleteCapFiles_RemovesTheInstallFolders()
    {
        string legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Cache");
        string[] caches = [legacy, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cache")];
        foreach (var folder in caches)
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(folder).FullName, "a.txt"), "x");
        // Called without the uninstaller present; only the folders' survival is checked.
        await _client.GetAsync("api/Scan/deletecapfiles");
        // Recreated because the shared fixture's data folder may have been removed.
        Directory.CreateDirectory(api.DataPath);
        // Without the legacy uninstaller, the Cache folders belong to other programs.
        Assert.All(caches, folder => Assert.True(File.Exists(Path.Combine(folder, "a.txt")), folder));

        // With this uninstaller present, the route removes both caches, the roaming CAP folder and
        // the data folder.
        File.WriteAllText(Path.Combine(legacy, "Uninstall Cache.exe"), "x");
        string[] folders =
        [
            .. caches,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CAP"),
            api.DataPath
        ];
        foreach (var folder in folders)
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(folder).FullName, "a.txt"), "x");

        var response = await _client.GetAsync("api/Scan/deletecapfiles");

        Directory.CreateDirectory(api.DataPath);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.All(folders, folder => Assert.False(File.Exists(Path.Combine(folder, "a.txt")), folder));
    }

    [Fact]
    public async Task TestGeo_AnswersTheGeolocatorsPosition()
    {
        Environment.SetEnvironmentVariable("GEOLOCATOR_LATITUDE", "48.8566");
        Environment.SetEnvironmentVariable("GEOLOCATOR_LONGITUDE", "2.3522");
        try
        {
            var geo = await Get<JsonElement>("test-geo");

            Assert.Equal(48.8566, geo.GetProperty("latitude").GetDouble());
            Assert.Equal(2.3522, geo.GetProperty("longitude").GetDouble());
            Assert.Equal("Test completed", geo.GetProperty("message").GetString());
        }
        finally
        {
            Environment.SetEnvironmentVariable("GEOLOCATOR_LATITUDE", null);
            Environment.SetEnvironmentVariable("GEOLOCATOR_LONGITUDE", null);
        }
    }

    [Fact]
    public async Task MessageHub_BroadcastsSendAndScanProgress()
    {
        await using var sender = Connect();
        await using var listener = Connect();
        // RunContinuationsAsynchronously keeps the awaiting test code off the hub's callback
        // thread.
        var said = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var progress = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        listener.On<string>("Send", message => said.TrySetResult(message));
        // Two handlers: Send carries chat text, send carries scan progress as a JSON object.
        listener.On<JsonElement>("send", update => progress.TrySetResult(update));
        await sender.StartAsync();
        await listener.StartAsync();

        await sender.InvokeAsync("Send", "hello");
        // A message sent on one connection reaches the other.
        Assert.Equal("hello", await said.Task.WaitAsync(TimeSpan.FromSeconds(30)));

        var (folder, _, md5) = api.MediaFolder();
        await api.ChooseHashFile(".txt", md5);
        string session = Guid.NewGuid().ToString();
        await _client.PostAsJsonAsync("api/Scan/customscan/" + session, new { value = folder });
        // The scan's progress goes out on send, tagged with this session id.
        var update = await progress.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(session, update.GetProperty("sessionId").GetString());
        // Progress messages begin with the path being scanned.
        Assert.StartsWith(folder, update.GetProperty("message").GetString());
    }

    private HubConnection Connect() => new HubConnectionBuilder()
        .WithUrl(new Uri(api.Factory.Server.BaseAddress, "message"), options =>
        {
            // Long polling through the test server's own handler, as the in-memory server accepts
            // no real network connection.
            options.Transports = HttpTransportType.LongPolling;
            options.HttpMessageHandlerFactory = _ => api.Factory.Server.CreateHandler();
        })
        .Build();

    [Fact]
    public async Task Swagger_DescribesTheScanRoutes()
    {
        string description = await _client.GetStringAsync("swagger/v1/swagger.json");

        // The OpenAPI document lists the scan route with its guid parameter, and the UI page is
        // served.
        Assert.Contains("/api/Scan/customscan/{guid}", description);
        Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync("swagger/index.html")).StatusCode);
    }
}
