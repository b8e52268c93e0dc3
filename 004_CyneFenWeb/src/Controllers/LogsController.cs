/*
 * Serves HTTP endpoints that read variable value history and system log entries from two
 * repositories, and lets admins delete old entries. Each read action fills in missing time bounds
 * relative to the current UTC time and passes its filters straight to its repository. It then maps
 * the returned entities into DTOs. The controller holds no state beyond the two injected
 * repositories, and the cleanup action applies one cutoff to both stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using CyneFen.Infrastructure.Repositories;
using CyneFen.Shared.DTOs;

namespace CyneFen.Web.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class LogsController : ControllerBase
{
    private readonly IVariableLogRepository _variableLogRepository;
    private readonly ISystemLogRepository _systemLogRepository;

    public LogsController(IVariableLogRepository variableLogRepository, ISystemLogRepository systemLogRepository)
    {
        _variableLogRepository = variableLogRepository;
        _systemLogRepository = systemLogRepository;
    }

    [HttpGet("variables/{variableId}")]
    public async Task<ActionResult<IEnumerable<VariableLogDto>>> GetVariableLogs(
        int variableId,
        [FromQuery] DateTime? start = null,
        [FromQuery] DateTime? end = null,
        [FromQuery] int limit = 1000)
    {
        // A missing start opens the window one hour before now in UTC, so a call at noon with
        // neither bound asks for 11:00 to 12:00. Each bound defaults on its own, so a given start
        // with no end runs up to now.
        var startTime = start ?? DateTime.UtcNow.AddHours(-1);
        var endTime = end ?? DateTime.UtcNow;

        var logs = await _variableLogRepository.GetLogsAsync(variableId, startTime, endTime, limit);
        // Select is deferred, so the mapping runs only when the result is serialized. VariableName
        // is left empty because entities are mapped without any name lookup.
        var dtos = logs.Select(l => new VariableLogDto
        {
            Id = l.Id,
            VariableId = l.VariableId,
            VariableName = string.Empty, // 상세 정보는 필요 시 조인
            Value = l.Value,
            Timestamp = l.Timestamp
        });

        return Ok(dtos);
    }

    [HttpGet("variables/{variableId}/recent")]
    public async Task<ActionResult<IEnumerable<VariableLogDto>>> GetRecentVariableLogs(
        int variableId,
        [FromQuery] int count = 100)
    {
        // count is passed through unchanged, and the repository decides which entries count as the
        // most recent.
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

    [HttpGet("variables/count")]
    public async Task<ActionResult<object>> GetVariableLogCount([FromQuery] int? variableId = null)
    {
        // A null variableId is passed through as null, and the number is returned wrapped in a
        // JSON object with a single count property.
        var count = await _variableLogRepository.GetLogCountAsync(variableId);
        return Ok(new { count });
    }

    [HttpGet("system")]
    public async Task<ActionResult<IEnumerable<SystemLogDto>>> GetSystemLogs(
        [FromQuery] DateTime? start = null,
        [FromQuery] DateTime? end = null,
        [FromQuery] string? level = null,
        [FromQuery] string? category = null,
        [FromQuery] int limit = 100)
    {
        // The default window for system logs is one day, wider than the one hour used for variable
        // logs. Null level or category values go to the repository as null.
        var startTime = start ?? DateTime.UtcNow.AddDays(-1);
        var endTime = end ?? DateTime.UtcNow;

        var logs = await _systemLogRepository.GetLogsAsync(startTime, endTime, level, category, limit);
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

    [HttpGet("system/recent")]
    public async Task<ActionResult<IEnumerable<SystemLogDto>>> GetRecentSystemLogs([FromQuery] int count = 50)
    {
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

    [HttpDelete("cleanup")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> CleanupOldLogs([FromQuery] int daysToKeep = 30)
    {
        // With daysToKeep = 30 the cutoff is 30 days before the current UTC instant. Both
        // repositories get this same cutoff, so both stores are trimmed at one boundary.
        var cutoffDate = DateTime.UtcNow.AddDays(-daysToKeep);
        
        // The deletes run one after the other, so if the variable log delete throws, the system
        // logs are left untouched.
        await _variableLogRepository.DeleteOldLogsAsync(cutoffDate);
        await _systemLogRepository.DeleteOldLogsAsync(cutoffDate);

        return Ok(new { message = $"{daysToKeep}일 이전의 로그가 삭제되었습니다." });
    }
}
