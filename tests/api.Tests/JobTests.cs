using System.Net;
using System.Net.Http.Json;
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

    private async Task<T?> Get<T>(string route) => await _client.GetFromJsonAsync<T>("api/Scan/" + route);

    [Fact]
    public async Task UserDisclaimer_IsTrueOnceAccepted()
    {
        File.Delete(Path.Combine(api.DataPath, "userpermissions.txt"));
        Assert.False(await Get<bool>("checkuserdisclaimer"));
        Assert.True(await Get<bool>("saveuserdisclaimer"));
        Assert.True(await Get<bool>("checkuserdisclaimer"));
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
}
