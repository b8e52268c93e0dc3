/*
 * Serves an HTTP API that manages stored PLC connection records and drives live connections
 * through IPlcService. Stored fields come from the connection repository, while live state and the
 * last error come from the service, keyed by the same integer id. Connect loads the record, asks
 * the service to connect, then subscribes the PLC's stored variables. Delete disconnects a live
 * session before removing the record. Live operations check IsConnected first and turn exceptions
 * into 400 responses. Reads need any signed-in user, record changes and scans need Admin, and
 * connect, disconnect and variable reads also allow Operator.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using CyneFen.Core.Interfaces;
using CyneFen.Infrastructure.Repositories;
using CyneFen.Shared.DTOs;
using CyneFen.Shared.Enums;
using CyneFen.Shared.Models;

namespace CyneFen.Web.Controllers;

/// <summary>
/// PLC 연결 관리 API 컨트롤러
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class PlcConnectionsController : ControllerBase
{
    private readonly IPlcConnectionRepository _repository;
    private readonly IPlcVariableRepository _variableRepository;
    /// <summary>
    /// The service holds the live per-id connection state; the controller keeps none of its own.
    /// </summary>
    private readonly IPlcService _plcService;

    public PlcConnectionsController(
        IPlcConnectionRepository repository,
        IPlcVariableRepository variableRepository,
        IPlcService plcService)
    {
        _repository = repository;
        _variableRepository = variableRepository;
        _plcService = plcService;
    }

    /// <summary>
    /// 모든 PLC 연결 조회
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<IEnumerable<PlcConnectionDto>>> GetAll()
    {
        // Each DTO's State is looked up from the service per id, not from the database, so
        // persisted fields and live state are joined here.
        var connections = await _repository.GetAllWithVariablesAsync();
        var dtos = connections.Select(c => new PlcConnectionDto
        {
            Id = c.Id,
            Name = c.Name,
            AmsNetId = c.AmsNetId,
            IpAddress = c.IpAddress,
            Port = c.Port,
            IsEnabled = c.IsEnabled,
            State = _plcService.GetConnectionState(c.Id)
        });

        return Ok(dtos);
    }

    /// <summary>
    /// PLC 연결 상세 조회
    /// </summary>
    [HttpGet("{id}")]
    public async Task<ActionResult<PlcConnectionDto>> GetById(int id)
    {
        var connection = await _repository.GetWithVariablesAsync(id);
        
        if (connection == null)
            return NotFound();

        var dto = new PlcConnectionDto
        {
            Id = connection.Id,
            Name = connection.Name,
            AmsNetId = connection.AmsNetId,
            IpAddress = connection.IpAddress,
            Port = connection.Port,
            IsEnabled = connection.IsEnabled,
            State = _plcService.GetConnectionState(connection.Id)
        };

        return Ok(dto);
    }

    /// <summary>
    /// PLC 연결 생성
    /// </summary>
    [HttpPost]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<PlcConnectionDto>> Create([FromBody] PlcConnectionCreateDto dto)
    {
        // CreatedAt is stamped here, and UpdatedAt is left unset on creation.
        var connection = new PlcConnection
        {
            Name = dto.Name,
            AmsNetId = dto.AmsNetId,
            IpAddress = dto.IpAddress,
            Port = dto.Port,
            IsEnabled = dto.IsEnabled,
            CreatedAt = DateTime.UtcNow
        };

        await _repository.AddAsync(connection);

        // Id is read after AddAsync, so the response carries whatever id the add set on the
        // entity. State is reported as Disconnected because creating a record opens no connection.
        return CreatedAtAction(nameof(GetById), new { id = connection.Id }, new PlcConnectionDto
        {
            Id = connection.Id,
            Name = connection.Name,
            AmsNetId = connection.AmsNetId,
            IpAddress = connection.IpAddress,
            Port = connection.Port,
            IsEnabled = connection.IsEnabled,
            State = PlcConnectionState.Disconnected
        });
    }

    /// <summary>
    /// PLC 연결 수정
    /// </summary>
    [HttpPut("{id}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> Update(int id, [FromBody] PlcConnectionUpdateDto dto)
    {
        var connection = await _repository.GetByIdAsync(id);
        if (connection == null)
            return NotFound();

        // This is a partial update: absent or null fields keep their stored values, so a body with
        // only Port set changes only Port, and a field cannot be cleared to null this way.
        if (dto.Name != null) connection.Name = dto.Name;
        if (dto.AmsNetId != null) connection.AmsNetId = dto.AmsNetId;
        if (dto.IpAddress != null) connection.IpAddress = dto.IpAddress;
        if (dto.Port.HasValue) connection.Port = dto.Port.Value;
        if (dto.IsEnabled.HasValue) connection.IsEnabled = dto.IsEnabled.Value;
        // UpdatedAt is stamped even when the body supplies no fields.
        connection.UpdatedAt = DateTime.UtcNow;

        await _repository.UpdateAsync(connection);

        return NoContent();
    }

    /// <summary>
    /// PLC 연결 삭제
    /// </summary>
    [HttpDelete("{id}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> Delete(int id)
    {
        var connection = await _repository.GetByIdAsync(id);
        if (connection == null)
            return NotFound();

        // 연결 중이면 먼저 연결 해제
        if (_plcService.IsConnected(id))
        {
            await _plcService.DisconnectAsync(id);
        }

        await _repository.DeleteAsync(connection);

        return NoContent();
    }

    /// <summary>
    /// PLC 연결
    /// </summary>
    [HttpPost("{id}/connect")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<IActionResult> Connect(int id)
    {
        var connection = await _repository.GetByIdAsync(id);
        if (connection == null)
            return NotFound();

        // The whole entity is passed in, so the service reads the address fields from the stored
        // record, not from the request.
        var result = await _plcService.ConnectAsync(connection);
        
        if (!result)
        {
            // The last error is read right after the failure so the response carries the service's
            // error text for this id.
            return BadRequest(new { message = "연결에 실패했습니다.", error = _plcService.GetLastError(id) });
        }

        // 연결 후 변수 구독
        var variables = await _variableRepository.GetByPlcIdAsync(id);
        if (variables.Any())
        {
            _plcService.SubscribeVariables(id, variables);
        }

        return Ok(new { message = "연결되었습니다." });
    }

    /// <summary>
    /// PLC 연결 해제
    /// </summary>
    [HttpPost("{id}/disconnect")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<IActionResult> Disconnect(int id)
    {
        // Only the service is checked, not the repository, so an unknown id gets a 400 rather than
        // a 404.
        if (!_plcService.IsConnected(id))
        {
            return BadRequest(new { message = "이미 연결이 해제되어 있습니다." });
        }

        await _plcService.DisconnectAsync(id);
        return Ok(new { message = "연결이 해제되었습니다." });
    }

    /// <summary>
    /// PLC 상태 조회
    /// </summary>
    [HttpGet("{id}/status")]
    public IActionResult GetStatus(int id)
    {
        // No repository lookup is made, so a status is returned for any id. LastUpdated is the
        // time of this request, not of the last state change.
        var state = _plcService.GetConnectionState(id);
        var error = _plcService.GetLastError(id);

        return Ok(new PlcStatusDto
        {
            PlcId = id,
            State = state,
            ErrorMessage = error,
            LastUpdated = DateTime.UtcNow
        });
    }

    /// <summary>
    /// PLC 심볼 탐색
    /// </summary>
    [HttpGet("{id}/symbols")]
    public async Task<ActionResult<IEnumerable<SymbolInfo>>> BrowseSymbols(int id, [FromQuery] string? parentPath = null)
    {
        // A null parentPath is passed through to the service, and any exception message becomes
        // the 400 body.
        if (!_plcService.IsConnected(id))
        {
            return BadRequest(new { message = "PLC가 연결되어 있지 않습니다." });
        }

        try
        {
            var symbols = await _plcService.BrowseSymbolsAsync(id, parentPath);
            return Ok(symbols);
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    /// <summary>
    /// 네트워크 상의 TwinCAT 장치 스캔
    /// </summary>
    [HttpGet("scan")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<IEnumerable<DiscoveredPlcDevice>>> ScanDevices()
    {
        try
        {
            // Scan failures are caught and returned as a 400 with the exception message appended.
            var devices = await _plcService.ScanLocalDevicesAsync();
            return Ok(devices);
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = "장치 스캔 실패: " + ex.Message });
        }
    }

    /// <summary>
    /// PLC 연결 테스트
    /// </summary>
    [HttpPost("test")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> TestConnection([FromBody] PlcConnectionCreateDto dto)
    {
        try
        {
            // Only AmsNetId and Port are taken from the body, and nothing is saved. A failed
            // result and a thrown exception both produce a 400 with success set to false.
            var result = await _plcService.TestConnectionAsync(dto.AmsNetId, dto.Port);

            if (result.Success)
            {
                return Ok(new { success = true, message = "연결 테스트 성공", plcInfo = result.PlcInfo });
            }
            else
            {
                return BadRequest(new { success = false, message = result.ErrorMessage });
            }
        }
        catch (Exception ex)
        {
            return BadRequest(new { success = false, message = "연결 테스트 실패: " + ex.Message });
        }
    }

    /// <summary>
    /// 단일 변수 테스트 읽기 (어드민 설정 화면용)
    /// </summary>
    [HttpPost("{id}/test-variable")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<IActionResult> TestVariable(int id, [FromBody] TestVariableDto dto)
    {
        if (!_plcService.IsConnected(id))
        {
            return BadRequest(new { success = false, message = "PLC가 연결되어 있지 않습니다." });
        }

        try
        {
            // valueType is the runtime type name of the value read, so a boxed int reports Int32,
            // and a null value reports the literal "null".
            var value = await _plcService.ReadVariableAsync(id, dto.SymbolPath);
            return Ok(new 
            { 
                success = true, 
                symbolPath = dto.SymbolPath,
                value = value,
                valueType = value?.GetType().Name ?? "null",
                message = "변수 읽기 성공"
            });
        }
        catch (Exception ex)
        {
            return BadRequest(new { success = false, symbolPath = dto.SymbolPath, message = "변수 읽기 실패: " + ex.Message });
        }
    }
}
