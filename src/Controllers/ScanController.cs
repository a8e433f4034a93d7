using api.Extensions;
using api.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using System.Text.Json;
using Newtonsoft.Json;
using api.Services;

namespace api.Controllers;

[Route("api/Scan")]
[ApiController]
public class ScanController : ControllerBase
{
    private readonly ScanningService _scanningService;

    public ScanController(ScanningService scanningService)
    {
        _scanningService = scanningService;
    }

    [HttpGet("checkHashFiles")]
    public IActionResult CheckHashFiles()
    {
        var isternal = _scanningService.CheckHashFiles();
        return Ok(isternal);
    }

    [HttpGet("checkuserdisclaimer")]
    public IActionResult CheckUserDisclaimer()
    {
        var isternal = _scanningService.CheckUserDisclaimer();
        return Ok(isternal);
    }

    [HttpPost("customscan/{guid}")]
    public async Task<IActionResult> CustomScan(string guid, [FromBody] FileRequest fileRequest, [FromQuery] bool useDefaultHashes = false, CancellationToken cancellationToken = default)
    {
        try
        {
            await _scanningService.AddScanDetail();
            CancellationToken token = _scanningService.GetCancellationToken();
            var result = await _scanningService.ScanFilesSpecificDrive(fileRequest.Value, false, guid, token, "customScan", useDefaultHashes);
                return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { Message = ex.Message, Details = ex.InnerException?.Message });
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, new { Message = "Scan failed", Details = ex.Message });
        }
    }

    [HttpPost("savefilepath")]
    public IActionResult SaveExternalFilePath([FromBody] FileRequest fileRequest)
    {
        var isExternal = _scanningService.SaveFilePath(fileRequest.Value);
        return Ok(isExternal);
    }

    [HttpGet("getexternalfiledetail")]
    public IActionResult GetExternalFileDetail()
    {
        var isExternalFile = _scanningService.GetFiledetail();
        return Ok(isExternalFile);
    }

    [HttpGet("deletehashfiles")]
    public IActionResult DeleteHashFiles()
    {
        var isExternal = _scanningService.DeleteHashFiles();
        return Ok(isExternal);
    }

    [HttpGet("deletecapfiles")]
    public IActionResult DeleteCAPFiles()
    {
        _scanningService.DeleteCAPFolder();
        return Ok();
    }

    [HttpGet("deleteinstallerfile")]
    public IActionResult DeleteInstallerFile()
    {
        var isExternal = _scanningService.DeleteInstallationFile();
        return Ok(isExternal);
    }


    [HttpGet("fullscan/{guid}")]
    public async Task<IActionResult> FullScan(string guid, [FromQuery] bool useDefaultHashes = false, CancellationToken cancellationToken = default)
    {
        try
        {
            await _scanningService.AddScanDetail();
            CancellationToken token = _scanningService.GetCancellationToken();
            var result = await _scanningService.ScanFilesSpecificDrive(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), true, guid, token, "fullScan", useDefaultHashes);
                return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { Message = ex.Message, Details = ex.InnerException?.Message });
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, new { Message = "Scan failed", Details = ex.Message });
        }
    }

    [HttpGet("getreport")]
    public IActionResult GetReport()
    {
        try
        {
            var path = DataPathHelper.GetDataPath();

            var result = Path.Combine(path, "result.json");
            if (System.IO.File.Exists(result))
            {
                var data = System.IO.File.ReadAllText(result);
                var report =  JsonConvert.DeserializeObject<List<Models.Result>>(data);
                return Ok(report);
            }
        
            return Ok(null);
        }
        catch(Exception e) {
            return Ok(null);
        }
    }

    [HttpGet("sendreportemail/{emailId}")]
    public async Task<IActionResult> SendReportEmail(string emailId)
    {
        try
        {
            var result = await _scanningService.SendEmail(emailId);
            return Ok(result);
        }
        catch(Exception e) {
            return Ok(false);
        }
    }

    [HttpGet("getscandetail")]
    public IActionResult GetScanDetail()
    {
        try
        {
            var path = DataPathHelper.GetDataPath();

            var details = Path.Combine(path, "scandetails.json");
            if (System.IO.File.Exists(details))
            {
                var data = System.IO.File.ReadAllText(details);
                var report =  JsonConvert.DeserializeObject<Models.ScanDetails>(data);
                return Ok(report);
            }
            
            return Ok(new api.Models.ScanDetails());
        }
        catch(Exception e) {
            return Ok(new api.Models.ScanDetails());
        }
    }

    [HttpPost("openscanfile")]
    public IActionResult OpenScanFile([FromBody] FileRequest fileRequest)
    {
        try
        {
            var safePath = (fileRequest.Value ?? string.Empty).Replace("\"", string.Empty);
            var args = "/e, /select, \"" + safePath + "\"";

            var info = new System.Diagnostics.ProcessStartInfo();
            info.FileName = "explorer";
            info.Arguments = args;
            System.Diagnostics.Process.Start(info);

            return Ok();
        }
        catch (Exception e)
        {
            return BadRequest("Could not open file location");
        }
    }

    [HttpGet("quickscan/{guid}")]
    public async Task<IActionResult> QuickScan(string guid, [FromQuery] bool useDefaultHashes = false, CancellationToken cancellationToken = default)
    {
        try
        {
            await _scanningService.AddScanDetail();
            CancellationToken token = _scanningService.GetCancellationToken();
            var result = await _scanningService.ScanFilesSpecificDrive(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), false, guid, token, "quickScan", useDefaultHashes);
                return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { Message = ex.Message, Details = ex.InnerException?.Message });
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, new { Message = "Scan failed", Details = ex.Message });
        }
    }

    [HttpGet("saveuserdisclaimer")]
    public IActionResult SaveUserDisclaimer()
    {
        try
        {
            var result = _scanningService.SaveUserDisclaimer();
                return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { Message = ex.Message, Details = ex.InnerException?.Message });
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, new { Message = "Scan failed", Details = ex.Message });
        }
    }

    [HttpGet("getscanstatus")]
    public IActionResult GetScanStatus()
    {
        try
        {
            var path = DataPathHelper.GetDataPath();

            var result = Path.Combine(path, "scanstatus.json");
            if (System.IO.File.Exists(result))
            {
                var data = System.IO.File.ReadAllText(result);
                return Ok(data);
            }

            return Ok(String.Empty);
        }
        catch(Exception e) {
            return Ok(String.Empty);
        }
    }

    [HttpGet("cancelcurrentrequest")]
    public IActionResult CancelCurrentRequest()
    {
        _scanningService.CancelCurrentScan();
        return Ok(true);
    }

    [HttpGet("test-geo")]
    public async Task<IActionResult> TestGeolocation()
    {
        try
        {
            var watcher = new GeoCoordinateWatcher(GeoPositionAccuracy.Default);
            await watcher.StartAsync();
            return Ok(new 
            { 
                Latitude = watcher.Position.Location.Latitude, 
                Longitude = watcher.Position.Location.Longitude,
                Message = "Test completed"
            });
        }
        catch (Exception ex)
        {
            return Ok(new 
            { 
                Latitude = 0.0, 
                Longitude = 0.0,
                Message = $"Error: {ex.Message}"
            });
        }
    }
}
