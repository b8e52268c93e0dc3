/*
 * Serves unauthenticated-style HTTP routes under api/public for reading and writing single PLC
 * variables and for browsing system and variable logs. Variable routes look the variable up in the
 * repository, check that its PLC connection is up through the PLC service, then read or write by
 * the variable's connection id and symbol path. Log routes query the log repositories and project
 * each entity into a DTO.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using CyneFen.Core.Interfaces;
using CyneFen.Shared.DTOs;
using CyneFen.Shared.Models;
using CyneFen.Infrastructure.Repositories;

namespace CyneFen.Web.Controllers;

[ApiController]
[Route("api/public")]
public class PublicController : ControllerBase
{
    /// <summary>
    /// Repository the variable routes use to resolve an id into its connection id, symbol path and
    /// public-write flag.
    /// </summary>
    private readonly IPlcVariableRepository _variableRepository;
    private readonly IPlcService _plcService;
    private readonly ISystemLogRepository _systemLogRepository;
    private readonly IVariableLogRepository _variableLogRepository;

    public PublicController(
        IPlcVariableRepository variableRepository, 
        IPlcService plcService,
        ISystemLogRepository systemLogRepository,
        IVariableLogRepository variableLogRepository)
    {
        _variableRepository = variableRepository;
        _plcService = plcService;
        _systemLogRepository = systemLogRepository;
        _variableLogRepository = variableLogRepository;
    }

    [HttpPost("variables/{id:int}/write")]
    public async Task<IActionResult> WriteVariable(int id, [FromBody] WriteVariableRequest dto)
    {
        var variable = await _variableRepository.GetByIdAsync(id);
        if (variable == null)
            return NotFound(new { message = "변수를 찾을 수 없습니다." });

        // Only variables flagged as publicly writable accept writes here; the flag is checked
        // before the connection so a non-writable variable is refused even when its PLC is
        // offline.
        if (!variable.IsPublicWritable)
            return Forbid();

        // Checking the connection first turns an offline PLC into a 400 with a message instead of
        // a failed write call.
        if (!_plcService.IsConnected(variable.PlcConnectionId))
            return BadRequest(new { message = "PLC가 연결되어 있지 않습니다." });

        try
        {
            // The body value is passed through unchanged; converting it to the PLC type is left to
            // the PLC service.
            await _plcService.WriteVariableAsync(variable.PlcConnectionId, variable.SymbolPath, dto.Value);
            return Ok(new { message = "값이 쓰여졌습니다." });
        }
        catch (Exception ex)
        {
            // Any write failure becomes a 400 carrying the exception message, so callers see the
            // PLC error text.
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpGet("variables/{id:int}/value")]
    public async Task<IActionResult> ReadVariable(int id)
    {
        var variable = await _variableRepository.GetByIdAsync(id);
        if (variable == null)
            return NotFound(new { message = "변수를 찾을 수 없습니다." });

        // Reads check no public flag; any existing variable can be read once its PLC is connected.
        if (!_plcService.IsConnected(variable.PlcConnectionId))
             return BadRequest(new { message = "PLC가 연결되어 있지 않습니다." });

        try
        {
            var value = await _plcService.ReadVariableAsync(variable.PlcConnectionId, variable.SymbolPath);
            // Timestamp is the server's UTC time when the response is built, not a time reported
            // by the PLC, and IsValid is always true because failures leave through the catch.
            return Ok(new VariableValueDto 
            { 
                VariableId = variable.Id, 
                SymbolPath = variable.SymbolPath, 
                Value = value, 
                Timestamp = DateTime.UtcNow,
                IsValid = true
            });
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    // Public Log Viewing Endpoints

    /// <summary>
    /// Get system logs (Public access)
    /// </summary>
    [HttpGet("logs/system")]
    public async Task<ActionResult<IEnumerable<SystemLogDto>>> GetSystemLogs(
        [FromQuery] DateTime? start = null,
        [FromQuery] DateTime? end = null,
        [FromQuery] string? level = null,
        [FromQuery] string? category = null,
        [FromQuery] int limit = 100)
    {
        // Missing bounds default to the last day: with no query at all the range is now minus 24
        // hours to now, capped at 100 entries.
        var startTime = start ?? DateTime.UtcNow.AddDays(-1);
        var endTime = end ?? DateTime.UtcNow;

        var logs = await _systemLogRepository.GetLogsAsync(startTime, endTime, level, category, limit);
        // Select is lazy, so the mapping runs when the result is serialized.
        var dtos = logs.Select(l => new SystemLogDto
        {
            Id = l.Id,
            Timestamp = l.Timestamp,
            Level = l.Level,
            Category = l.Category,
            Message = l.Message,
            Details = l.Details
        });

        return Ok(dtos);
    }

    /// <summary>
    /// Get recent system logs (Public access)
    /// </summary>
    [HttpGet("logs/system/recent")]
    public async Task<ActionResult<IEnumerable<SystemLogDto>>> GetRecentSystemLogs([FromQuery] int count = 50)
    {
        // The count is passed to the repository as given, with no range check.
        var logs = await _systemLogRepository.GetRecentLogsAsync(count);
        var dtos = logs.Select(l => new SystemLogDto
        {
            Id = l.Id,
            Timestamp = l.Timestamp,
            Level = l.Level,
            Category = l.Category,
            Message = l.Message,
            Details = l.Details
        });
        return Ok(dtos);
    }

    /// <summary>
    /// Get variable logs (Public access)
    /// </summary>
    [HttpGet("logs/variables/{variableId}")]
    public async Task<ActionResult<IEnumerable<VariableLogDto>>> GetVariableLogs(
        int variableId,
        [FromQuery] DateTime? start = null, 
        [FromQuery] DateTime? end = null, 
        [FromQuery] int limit = 1000)
    {
        // Variable logs default to a shorter window, the last hour, with a larger cap of 1000
        // entries.
        var startTime = start ?? DateTime.UtcNow.AddHours(-1);
        var endTime = end ?? DateTime.UtcNow;

        var logs = await _variableLogRepository.GetLogsAsync(variableId, startTime, endTime, limit);
        
        var dtos = logs.Select(l => new VariableLogDto 
        { 
            Id = l.Id, 
            VariableId = l.VariableId,
            VariableName = string.Empty,
            Value = l.Value, 
            Timestamp = l.Timestamp 
        });
        return Ok(dtos);
    }

    /// <summary>
    /// Get recent variable logs (Public access)
    /// </summary>
    [HttpGet("logs/variables/{variableId}/recent")]
    public async Task<ActionResult<IEnumerable<VariableLogDto>>> GetRecentVariableLogs(
        int variableId, 
        [FromQuery] int count = 100)
    {
        // Unlike the range query, this route has no time window and is limited only by count, 100
        // by default.
        var logs = await _variableLogRepository.GetRecentLogsAsync(variableId, count);
        var dtos = logs.Select(l => new VariableLogDto 
        { 
            Id = l.Id, 
            VariableId = l.VariableId,
            VariableName = string.Empty, 
            Value = l.Value, 
            Timestamp = l.Timestamp 
        });
        return Ok(dtos);
    }
}
