/*
 * Exposes a scanning API over HTTP as a thin layer on ScanningService, which the controller
 * receives by injection. The three scan actions share one sequence: record a scan detail, take the
 * cancellation token the service hands out, then run ScanFilesSpecificDrive with a path, a flag,
 * the caller's guid and a mode name. The report, scan detail and status actions skip the service
 * and read JSON files straight from the folder DataPathHelper returns. On any failure those
 * actions fall back to a null, default or empty result. Many other actions forward one call to the
 * service and return 200, while OpenScanFile starts explorer and TestGeolocation reads a position.
 */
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
    /// <summary>
    /// The controller's only field; it keeps no other state between requests.
    /// </summary>
    private readonly ScanningService _scanningService;

    public ScanController(ScanningService scanningService)
    {
        _scanningService = scanningService;
    }

    [HttpGet("checkHashFiles")]
    public IActionResult CheckHashFiles()
    {
        var hasHashFiles = _scanningService.CheckHashFiles();
        return Ok(hasHashFiles);
    }

    [HttpGet("checkuserdisclaimer")]
    public IActionResult CheckUserDisclaimer()
    {
        var isAccepted = _scanningService.CheckUserDisclaimer();
        return Ok(isAccepted);
    }

    /// <summary>
    /// Scans the path sent in the body's Value, and the route guid is passed through to the
    /// service. An InvalidOperationException becomes a 400 carrying its message and any inner
    /// message, and any other exception becomes a 500 with the fixed text "Scan failed".
    /// </summary>
    [HttpPost("customscan/{guid}")]
    public async Task<IActionResult> CustomScan(string guid, [FromBody] FileRequest fileRequest, [FromQuery] bool useDefaultHashes = false, CancellationToken cancellationToken = default)
    {
        try
        {
            await _scanningService.AddScanDetail();
            // The scan runs on the token the service supplies, not on the request's
            // cancellationToken parameter, so stopping it goes through the service;
            // CancelCurrentRequest is the action that asks it to cancel.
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
        var isSaved = _scanningService.SaveFilePath(fileRequest.Value);
        return Ok(isSaved);
    }

    [HttpGet("getexternalfiledetail")]
    public IActionResult GetExternalFileDetail()
    {
        var filePath = _scanningService.GetFileDetail();
        return Ok(filePath);
    }

    [HttpGet("deletehashfiles")]
    public IActionResult DeleteHashFiles()
    {
        var isDeleted = _scanningService.DeleteHashFiles();
        return Ok(isDeleted);
    }

    [HttpGet("deletecapfiles")]
    public IActionResult DeleteCAPFiles()
    {
        // Unlike the other delete actions, no result is passed back: the response is 200 with no
        // body once the call returns.
        _scanningService.DeleteCAPFolder();
        return Ok();
    }

    [HttpGet("deleteinstallerfile")]
    public IActionResult DeleteInstallerFile()
    {
        var isDeleted = _scanningService.DeleteInstallationFile();
        return Ok(isDeleted);
    }


    /// <summary>
    /// Same three steps and error mapping as CustomScan, but with no request body.
    /// </summary>
    [HttpGet("fullscan/{guid}")]
    public async Task<IActionResult> FullScan(string guid, [FromQuery] bool useDefaultHashes = false, CancellationToken cancellationToken = default)
    {
        try
        {
            await _scanningService.AddScanDetail();
            CancellationToken token = _scanningService.GetCancellationToken();
            // Full and quick scans both start from the user profile folder and differ only in this
            // flag (true here, false in QuickScan) and in the mode name passed.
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

            var resultPath = Path.Combine(path, "result.json");
            if (System.IO.File.Exists(resultPath))
            {
                var data = System.IO.File.ReadAllText(resultPath);
                // Deserialized with Newtonsoft rather than System.Text.Json. A missing file, a
                // read error or bad JSON all give 200 with a null body, so callers see the same
                // response in each case.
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
            // Any exception while sending is reported as 200 with false rather than as an error
            // status.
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

            var detailsPath = Path.Combine(path, "scandetails.json");
            if (System.IO.File.Exists(detailsPath))
            {
                var data = System.IO.File.ReadAllText(detailsPath);
                var scanDetails =  JsonConvert.DeserializeObject<Models.ScanDetails>(data);
                return Ok(scanDetails);
            }
            
            // Callers always get a ScanDetails object, and it is a default-constructed one when
            // the file is missing or reading or parsing fails.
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
            // Double quotes are stripped so the path cannot close the quoted argument built below,
            // and a null Value becomes an empty string.
            var safePath = (fileRequest.Value ?? string.Empty).Replace("\"", string.Empty);
            // Explorer's /select opens the containing folder with the item highlighted, and the
            // quotes keep a path with spaces as one argument.
            var args = "/e, /select, \"" + safePath + "\"";

            var info = new System.Diagnostics.ProcessStartInfo();
            info.FileName = "explorer";
            info.Arguments = args;
            System.Diagnostics.Process.Start(info);

            return Ok();
        }
        catch (Exception e)
        {
            // Any failure to start the process maps to a 400 with a fixed message, and the
            // exception detail is not returned.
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

    /// <summary>
    /// Uses the same error mapping as the scan actions, including the "Scan failed" text for
    /// unexpected errors.
    /// </summary>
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

            var statusPath = Path.Combine(path, "scanstatus.json");
            if (System.IO.File.Exists(statusPath))
            {
                var data = System.IO.File.ReadAllText(statusPath);
                // Returns the file's raw text rather than parsed JSON, and a missing or unreadable
                // file gives an empty string.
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
        // Returns true whether or not a scan was running.
        _scanningService.CancelCurrentScan();
        return Ok(true);
    }

    [HttpGet("test-geo")]
    public async Task<IActionResult> TestGeolocation()
    {
        try
        {
            // Default accuracy is requested, and the position is read once after StartAsync
            // completes.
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
            // Failures still return 200, with zero coordinates and the exception text, so only
            // Message tells an error apart from a real position.
            return Ok(new 
            { 
                Latitude = 0.0, 
                Longitude = 0.0,
                Message = $"Error: {ex.Message}"
            });
        }
    }
}
