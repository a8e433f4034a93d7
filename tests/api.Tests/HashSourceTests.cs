/*
 * Exercises each source of hashes a scan can match against through the shared fixture program: a
 * chosen SQLite file, the encrypted default database beside the app, the installed hash files that
 * the installer-cleanup route converts, and a chosen file with no hash in it. The tests share the
 * fixture's chosen hash file, so each one sets up its own source before scanning. A 400 answer
 * from the custom scan marks that no hashes were loaded.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using api.Services;
using CryptographyHelperLibrary;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace api.Tests;

/// <summary>The hash sources that the scans rest on, and a scan with none loaded.</summary>
[Collection("api")]
public class HashSourceTests(ApiFixture api)
{
    /// <summary>
    /// Runs a custom scan, requires 200, and returns the matched paths the response lists.
    /// </summary>
    private async Task<string[]> ScanFound(string folder, string query = "")
    {
        var response = await api.CustomScan(folder, query);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<string[]>())!;
    }

    /// <summary>Writes a one-row SQLite list of <paramref name="hash"/> and chooses it.</summary>
    private async Task ChooseSqliteList(string table, string column, string hash)
    {
        // A unique name under HOME, so no call reuses an earlier database.
        string database = Path.Combine(api.Home, Guid.NewGuid().ToString("N") + ".sqlite");
        // Pooling=False lets the file close fully when the connection is disposed, before the
        // server opens it.
        using (var connection = new SqliteConnection("Data Source=" + database + ";Pooling=False"))
        {
            connection.Open();
            using var create = connection.CreateCommand();
            // Table and column names are interpolated because SQL parameters cannot name them;
            // only the hash is bound.
            create.CommandText = $"CREATE TABLE {table} ({column} TEXT); INSERT INTO {table} VALUES ($hash);";
            create.Parameters.AddWithValue("$hash", hash);
            create.ExecuteNonQuery();
        }
        await api.ChooseHashFile(database);
    }

    [Fact]
    public async Task SqliteList_ReadsTheHashesTable_OrFallsBackToALaterQuery()
    {
        var (folder, hit, md5) = api.MediaFolder();
        // A hashes table is read directly; a checksums table is found by a later query.
        foreach (var (table, column) in new[] { ("hashes", "hash"), ("checksums", "checksum") })
        {
            await ChooseSqliteList(table, column, md5);

            // Only hit.png matches, since miss.png has other bytes and so another MD5.
            Assert.Equal(new[] { hit }, await ScanFound(folder));
        }

        // SHA-256 values can never match an MD5 checksum, so none of them count as loaded.
        await ChooseSqliteList("files", "sha256", Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(hit))));
        Assert.Equal(HttpStatusCode.BadRequest, (await api.CustomScan(folder)).StatusCode);
    }

    [Fact]
    public async Task DefaultDatabase_MatchesByHelperChecksum_AndACorruptOneAnswers400()
    {
        var (folder, hit, _) = api.MediaFolder();
        // The default database is refs/System.Web.Mvc.dll under the test output folder.
        string refs = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "refs")).FullName;
        string database = Path.Combine(refs, "System.Web.Mvc.dll");
        try
        {
            // The helper's key text holds two comma-separated base64 parts, the IV first and the
            // AES key second.
            string[] key = Encoding.UTF8.GetString(Convert.FromBase64String(CryptographyHelper.iCompleteEncodedKey)).Split(',');
            using var aes = Aes.Create();
            aes.Key = Convert.FromBase64String(key[1]);
            // Entries are helper checksums, which put a salt before the file bytes, so a plain MD5
            // would not match.
            byte[] lines = Encoding.UTF8.GetBytes(CryptographyHelper.CalculateChecksum(new FileInfo(hit)) + Environment.NewLine);
            // AES-CBC with that IV and key, padded by EncryptCbc's default PKCS7.
            File.WriteAllBytes(database, aes.EncryptCbc(lines, Convert.FromBase64String(key[0])));

            Assert.Equal(new[] { hit }, await ScanFound(folder, "?useDefaultHashes=true"));

            // Seventeen bytes are not a whole number of 16-byte AES blocks, so decryption fails
            // and the scan answers 400 with a message naming corruption.
            File.WriteAllBytes(database, new byte[17]);
            var corrupt = await api.CustomScan(folder, "?useDefaultHashes=true");
            Assert.Equal(HttpStatusCode.BadRequest, corrupt.StatusCode);
            Assert.Contains("corrupted", (await corrupt.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
        }
        finally
        {
            // Runs even after a failed assertion, so later tests in the collection find no default
            // database.
            Directory.Delete(refs, true);
        }
    }

    [Fact]
    public async Task DeleteInstallerFile_EncryptsTheInstalledHashFiles_ThatTheScanReadsBack()
    {
        // With no chosen file, GetChecksumData reads what the installed folder yields.
        api.ForgetHashFile();
        // Installed hash files are looked for in resources/api/bin/dist/win under the data folder.
        string installed = Directory.CreateDirectory(Path.Combine(api.DataPath, "resources", "api", "bin", "dist", "win")).FullName;
        File.WriteAllText(Path.Combine(installed, "hashes.txt"), "setup data");
        try
        {
            Assert.True(await api.Client.GetFromJsonAsync<bool>("api/Scan/deleteinstallerfile"));

            // hashes.txt is replaced by exactly one file whose name starts with predator.
            string converted = Assert.Single(Directory.GetFiles(installed));
            Assert.StartsWith("predator", Path.GetFileName(converted));
            using var scope = api.Factory.Services.CreateScope();
            var loaded = scope.ServiceProvider.GetRequiredService<ScanningService>().GetChecksumData();
            // The loaded entries equal the helper's built-in list split by line, not the setup
            // text.
            Assert.Equal(Encoding.ASCII.GetString(CryptographyHelper.GetDataFile()).Split(Environment.NewLine), loaded);
        }
        finally
        {
            // Removes the installed folder so later tests do not load it.
            Directory.Delete(installed, true);
        }
    }

    [Fact]
    public async Task ScanWithNoHashesLoaded_Answers400WithTheCodesMessage()
    {
        var (folder, _, _) = api.MediaFolder();
        // A .txt file whose one line is not a hash.
        await api.ChooseHashFile(".txt", "not a hash\n");

        var response = await api.CustomScan(folder);

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("No hashes were loaded. Please check your hash file or default hash database.",
            (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
        // The status route has its own wording, unlike the scan response's message.
        Assert.Equal("No hashes loaded. Please verify hash file or default hash database.",
            await api.Client.GetStringAsync("api/Scan/getscanstatus"));
    }
}
