/*
 * Exposes alarm rules and alarm logs over HTTP, turning repository entities into DTOs for the
 * client. Rule requests go straight to the rule repository. Log reads use the log repository.
 * Acknowledging or clearing a log is first checked against the log's current state here, then
 * passed to the alarm service to change it. Every endpoint needs an authenticated caller, and
 * changes are further limited by role.
 */
using CyneFen.Infrastructure.Repositories;
using CyneFen.Infrastructure.Services;
using CyneFen.Shared.DTOs;
using CyneFen.Shared.Enums;
using CyneFen.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace CyneFen.Web.Controllers;

/// <summary>
/// The class-level Authorize rejects unauthenticated callers everywhere. Rule changes additionally
/// require Admin, while acknowledging and clearing accept Admin or Operator.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class AlarmsController : ControllerBase
{
    /// <summary>
    /// Rule reads and writes go through this repository only.
    /// </summary>
    private readonly IAlarmRuleRepository _ruleRepository;
    /// <summary>
    /// Log reads and the state checks before acknowledge and clear read from this repository.
    /// </summary>
    private readonly IAlarmLogRepository _logRepository;
    /// <summary>
    /// Changes to a log's state go through this service, not through the log repository.
    /// </summary>
    private readonly IAlarmService _alarmService;

    public AlarmsController(
        IAlarmRuleRepository ruleRepository,
        IAlarmLogRepository logRepository,
        IAlarmService alarmService)
    {
        _ruleRepository = ruleRepository;
        _logRepository = logRepository;
        _alarmService = alarmService;
    }

    #region Alarm Rules

    /// <summary>
    /// 알람 규칙 목록 조회
    /// </summary>
    [HttpGet("rules")]
    public async Task<ActionResult<IEnumerable<AlarmRuleDto>>> GetRules()
    {
        var rules = await _ruleRepository.GetAllAsync();
        // Maps every rule returned, with no filtering or paging, so the response grows with the
        // rule table.
        return Ok(rules.Select(r => new AlarmRuleDto
        {
            Id = r.Id,
            Name = r.Name,
            Description = r.Description,
            Condition = r.Condition,
            Severity = r.Severity,
            IsEnabled = r.IsEnabled,
            DurationMs = r.DurationMs
        }));
    }

    /// <summary>
    /// 알람 규칙 단건 조회
    /// </summary>
    [HttpGet("rules/{id}")]
    public async Task<ActionResult<AlarmRuleDto>> GetRuleById(int id)
    {
        var rule = await _ruleRepository.GetByIdAsync(id);
        if (rule == null) return NotFound();

        return Ok(new AlarmRuleDto
        {
            Id = rule.Id,
            Name = rule.Name,
            Description = rule.Description,
            Condition = rule.Condition,
            Severity = rule.Severity,
            IsEnabled = rule.IsEnabled,
            DurationMs = rule.DurationMs
        });
    }

    /// <summary>
    /// 알람 규칙 생성
    /// </summary>
    [HttpPost("rules")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<AlarmRuleDto>> CreateRule([FromBody] AlarmRuleCreateDto dto)
    {
        // Id and UpdatedAt are not set here. CreatedAt is stamped in UTC on the server, not taken
        // from the request.
        var rule = new AlarmRule
        {
            Name = dto.Name,
            Description = dto.Description,
            Condition = dto.Condition,
            Severity = dto.Severity,
            IsEnabled = dto.IsEnabled,
            DurationMs = dto.DurationMs,
            CreatedAt = DateTime.UtcNow
        };

        await _ruleRepository.AddAsync(rule);

        // rule.Id is read after AddAsync completes, so the Location header and body carry whatever
        // id the rule holds at that point.
        return CreatedAtAction(nameof(GetRuleById), new { id = rule.Id }, new AlarmRuleDto
        {
            Id = rule.Id,
            Name = rule.Name,
            Description = rule.Description,
            Condition = rule.Condition,
            Severity = rule.Severity,
            IsEnabled = rule.IsEnabled,
            DurationMs = rule.DurationMs
        });
    }

    /// <summary>
    /// 알람 규칙 수정
    /// </summary>
    [HttpPut("rules/{id}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> UpdateRule(int id, [FromBody] AlarmRuleUpdateDto dto)
    {
        var rule = await _ruleRepository.GetByIdAsync(id);
        if (rule == null) return NotFound();

        // Partial update: a null or missing field leaves the stored value unchanged. Through this
        // endpoint Description cannot be cleared to null, but an empty string is applied as given.
        if (dto.Name != null) rule.Name = dto.Name;
        if (dto.Description != null) rule.Description = dto.Description;
        if (dto.Condition != null) rule.Condition = dto.Condition;
        if (dto.Severity.HasValue) rule.Severity = dto.Severity.Value;
        if (dto.IsEnabled.HasValue) rule.IsEnabled = dto.IsEnabled.Value;
        if (dto.DurationMs.HasValue) rule.DurationMs = dto.DurationMs.Value;

        // UpdatedAt is stamped even when the body changes no field.
        rule.UpdatedAt = DateTime.UtcNow;
        await _ruleRepository.UpdateAsync(rule);

        return NoContent();
    }

    /// <summary>
    /// 알람 규칙 삭제
    /// </summary>
    [HttpDelete("rules/{id}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> DeleteRule(int id)
    {
        var rule = await _ruleRepository.GetByIdAsync(id);
        if (rule == null) return NotFound();

        await _ruleRepository.DeleteAsync(rule);
        return NoContent();
    }

    #endregion

    #region Alarm Logs

    /// <summary>
    /// 알람 로그 조회
    /// </summary>
    [HttpGet("logs")]
    public async Task<ActionResult<IEnumerable<AlarmLogDto>>> GetLogs(
        [FromQuery] DateTime? start = null,
        [FromQuery] DateTime? end = null,
        [FromQuery] int? alarmRuleId = null,
        [FromQuery] AlarmState? state = null,
        [FromQuery] int limit = 100)
    {
        // A missing bound is filled in as UTC now. With no query at all, the window runs from
        // seven days ago to now. Given only start, it runs from start to now.
        var startDate = start ?? DateTime.UtcNow.AddDays(-7);
        var endDate = end ?? DateTime.UtcNow;

        // limit is passed to the repository unchecked, so a zero or negative value reaches it as
        // is.
        var logs = await _logRepository.GetLogsAsync(startDate, endDate, alarmRuleId, state, limit);
        return Ok(logs.Select(l => new AlarmLogDto
        {
            Id = l.Id,
            AlarmName = l.AlarmRule?.Name ?? "Unknown",
            Severity = l.AlarmRule?.Severity ?? AlarmSeverity.Info,
            State = l.State,
            TriggeredAt = l.TriggeredAt,
            AcknowledgedAt = l.AcknowledgedAt,
            ClearedAt = l.ClearedAt,
            AcknowledgedBy = l.AcknowledgedBy
        }));
    }

    /// <summary>
    /// 현재 활성 알람 조회
    /// </summary>
    [HttpGet("logs/active")]
    public async Task<ActionResult<IEnumerable<ActiveAlarmDto>>> GetActiveAlarms()
    {
        var activeAlarms = await _logRepository.GetActiveAlarmsAsync();
        return Ok(activeAlarms.Select(l => new ActiveAlarmDto
        {
            Id = l.Id,
            AlarmRuleId = l.AlarmRuleId,
            AlarmName = l.AlarmRule?.Name ?? "Unknown",
            Severity = l.AlarmRule?.Severity ?? AlarmSeverity.Info,
            State = l.State,
            TriggeredAt = l.TriggeredAt,
            TriggerValue = l.TriggerValue
        }));
    }

    /// <summary>
    /// 알람 확인
    /// </summary>
    [HttpPost("logs/{id}/acknowledge")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<IActionResult> AcknowledgeAlarm(long id)
    {
        var log = await _logRepository.GetByIdAsync(id);
        if (log == null) return NotFound();
        // Only an alarm still in the Active state can be acknowledged; an alarm already
        // acknowledged or cleared gets a 400 here instead of reaching the service.
        if (log.State != AlarmState.Active) return BadRequest(new { message = "이미 처리된 알람입니다." });

        // Falls back to "Unknown" when the identity has no name, so the service always gets a
        // non-null username.
        var username = User.Identity?.Name ?? "Unknown";
        // The state check above and this call are separate steps, so the service sees the id, not
        // the log already read.
        await _alarmService.AcknowledgeAlarmAsync(id, username);

        return Ok(new { message = "알람이 확인되었습니다." });
    }

    /// <summary>
    /// 알람 해제
    /// </summary>
    [HttpPost("logs/{id}/clear")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<IActionResult> ClearAlarm(long id)
    {
        var log = await _logRepository.GetByIdAsync(id);
        if (log == null) return NotFound();
        // Clearing is allowed from both Active and Acknowledged, so an operator can clear an
        // alarm without acknowledging it first. Only Cleared and Inactive are rejected as already
        // resolved.
        if (log.State == AlarmState.Cleared || log.State == AlarmState.Inactive)
            return BadRequest(new { message = "이미 해제된 알람입니다." });

        // Unlike acknowledging, no username is passed to the service for clearing.
        await _alarmService.ClearAlarmAsync(id);

        return Ok(new { message = "알람이 해제되었습니다." });
    }

    /// <summary>
    /// 알람 통계
    /// </summary>
    [HttpGet("logs/count")]
    public async Task<ActionResult<object>> GetAlarmCounts()
    {
        // The two counts come from separate queries, so they can reflect slightly different
        // moments.
        var active = await _logRepository.GetActiveCountAsync();
        var unacknowledged = await _logRepository.GetUnacknowledgedCountAsync();

        return Ok(new
        {
            activeCount = active,
            unacknowledgedCount = unacknowledged
        });
    }

    #endregion
}
