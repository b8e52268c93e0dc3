/*
 * Exposes create, read, update and delete over PLC variable definitions held in
 * IPlcVariableRepository, plus live reads and writes of a variable's value through IPlcService.
 * Any authenticated user may list and fetch variables and read values. Create, update and delete
 * need Admin, and writing a value needs Admin or Operator. Create and Delete keep the PLC
 * service's subscriptions in step with the repository, but only while the variable's PLC
 * connection is connected. Entities are copied field by field into PlcVariableDto in three places,
 * so a new property must be added to each mapping.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using CyneFen.Core.Interfaces;
using CyneFen.Infrastructure.Repositories;
using CyneFen.Shared.DTOs;
using CyneFen.Shared.Models;

namespace CyneFen.Web.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class VariablesController : ControllerBase
{
    private readonly IPlcVariableRepository _repository;
    private readonly IPlcService _plcService;

    public VariablesController(IPlcVariableRepository repository, IPlcService plcService)
    {
        _repository = repository;
        _plcService = plcService;
    }

    [HttpGet]
    public async Task<ActionResult<IEnumerable<PlcVariableDto>>> GetAll([FromQuery] int? plcId = null)
    {
        IEnumerable<PlcVariable> variables;
        
        // Without plcId every variable is returned. With it, only that connection's variables are
        // returned, as the repository supplies them.
        if (plcId.HasValue)
        {
            variables = await _repository.GetByPlcIdAsync(plcId.Value);
        }
        else
        {
            variables = await _repository.GetAllAsync();
        }

        // Select is lazy, so this mapping runs while the response is being serialized.
        var dtos = variables.Select(v => new PlcVariableDto
        {
            Id = v.Id,
            PlcConnectionId = v.PlcConnectionId,
            SymbolPath = v.SymbolPath,
            DisplayName = v.DisplayName,
            DataType = v.DataType,
            Unit = v.Unit,
            EnableLogging = v.EnableLogging,
            LogIntervalMs = v.LogIntervalMs,
            EnableOnChange = v.EnableOnChange,
            IsPublicWritable = v.IsPublicWritable
        });
        
        return Ok(dtos);
    }

    [HttpGet("{id}")]
    public async Task<ActionResult<PlcVariableDto>> GetById(int id)
    {
        var variable = await _repository.GetByIdAsync(id);
        if (variable == null)
        {
            return NotFound();
        }
        
        var dto = new PlcVariableDto
        {
            Id = variable.Id,
            PlcConnectionId = variable.PlcConnectionId,
            SymbolPath = variable.SymbolPath,
            DisplayName = variable.DisplayName,
            DataType = variable.DataType,
            Unit = variable.Unit,
            EnableLogging = variable.EnableLogging,
            LogIntervalMs = variable.LogIntervalMs,
            EnableOnChange = variable.EnableOnChange,
            IsPublicWritable = variable.IsPublicWritable
        };
        
        return Ok(dto);
    }

    [HttpPost]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<PlcVariableDto>> Create([FromBody] PlcVariableCreateDto dto)
    {
        // CreatedAt is stamped in UTC. Id is not set here, so the Id echoed back is whatever the
        // entity holds after AddAsync.
        var variable = new PlcVariable
        {
            PlcConnectionId = dto.PlcConnectionId,
            SymbolPath = dto.SymbolPath,
            DisplayName = dto.DisplayName,
            DataType = dto.DataType,
            Unit = dto.Unit,
            EnableLogging = dto.EnableLogging,
            LogIntervalMs = dto.LogIntervalMs,
            EnableOnChange = dto.EnableOnChange,
            IsPublicWritable = dto.IsPublicWritable,
            CreatedAt = DateTime.UtcNow
        };

        await _repository.AddAsync(variable);

        // A variable added while its PLC is disconnected is not subscribed here. Only a connected
        // PLC receives the new variable at once.
        if (_plcService.IsConnected(dto.PlcConnectionId))
        {
            _plcService.SubscribeVariables(dto.PlcConnectionId, new[] { variable });
        }

        var resultDto = new PlcVariableDto
        {
            Id = variable.Id,
            PlcConnectionId = variable.PlcConnectionId,
            SymbolPath = variable.SymbolPath,
            DisplayName = variable.DisplayName,
            DataType = variable.DataType,
            Unit = variable.Unit,
            EnableLogging = variable.EnableLogging,
            LogIntervalMs = variable.LogIntervalMs,
            EnableOnChange = variable.EnableOnChange,
            IsPublicWritable = variable.IsPublicWritable
        };

        // Responds 201 with a Location header that points at GetById for the new id.
        return CreatedAtAction(nameof(GetById), new { id = variable.Id }, resultDto);
    }

    [HttpPut("{id}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> Update(int id, [FromBody] PlcVariableUpdateDto dto)
    {
        var variable = await _repository.GetByIdAsync(id);
        if (variable == null)
        {
            return NotFound();
        }

        // Partial update: a null or absent field leaves the stored value untouched, so DisplayName
        // or Unit cannot be cleared to null this way. PlcConnectionId, SymbolPath and DataType
        // cannot be changed here, and no subscription is touched after the update.
        if (dto.DisplayName != null) variable.DisplayName = dto.DisplayName;
        if (dto.Unit != null) variable.Unit = dto.Unit;
        if (dto.EnableLogging.HasValue) variable.EnableLogging = dto.EnableLogging.Value;
        if (dto.LogIntervalMs.HasValue) variable.LogIntervalMs = dto.LogIntervalMs.Value;
        if (dto.EnableOnChange.HasValue) variable.EnableOnChange = dto.EnableOnChange.Value;
        if (dto.IsPublicWritable.HasValue) variable.IsPublicWritable = dto.IsPublicWritable.Value;

        await _repository.UpdateAsync(variable);
        return NoContent();
    }

    [HttpDelete("{id}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> Delete(int id)
    {
        var variable = await _repository.GetByIdAsync(id);
        if (variable == null)
        {
            return NotFound();
        }

        // The subscription is removed by SymbolPath before the row is deleted. When the PLC is
        // disconnected this step is skipped.
        if (_plcService.IsConnected(variable.PlcConnectionId))
        {
            _plcService.UnsubscribeVariable(variable.PlcConnectionId, variable.SymbolPath);
        }

        await _repository.DeleteAsync(variable);
        return NoContent();
    }

    [HttpGet("{id}/value")]
    public async Task<IActionResult> ReadValue(int id)
    {
        var variable = await _repository.GetByIdAsync(id);
        if (variable == null)
        {
            return NotFound();
        }

        // A value can be read only over a live connection. Otherwise the response is 400 and the
        // PLC is not contacted.
        if (!_plcService.IsConnected(variable.PlcConnectionId))
        {
            return BadRequest(new { message = "PLC가 연결되어 있지 않습니다." });
        }

        try
        {
            var value = await _plcService.ReadVariableAsync(variable.PlcConnectionId, variable.SymbolPath);
            // IsValid is always true here because failures go to the catch. Timestamp is the
            // server's UTC time at the read, not a time reported by the PLC.
            var dto = new VariableValueDto
            {
                VariableId = variable.Id,
                SymbolPath = variable.SymbolPath,
                Value = value,
                Timestamp = DateTime.UtcNow,
                IsValid = true
            };
            return Ok(dto);
        }
        catch (Exception ex)
        {
            // PLC errors come back as 400 carrying the exception message, not as 500.
            return BadRequest(new { message = ex.Message });
        }
    }

    /// <summary>
    /// Operators may write values even though changing variable definitions is Admin-only. The
    /// value is passed to the PLC service exactly as received in the request body.
    /// </summary>
    [HttpPost("{id}/value")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<IActionResult> WriteValue(int id, [FromBody] WriteVariableRequest dto)
    {
        var variable = await _repository.GetByIdAsync(id);
        if (variable == null)
        {
            return NotFound();
        }

        if (!_plcService.IsConnected(variable.PlcConnectionId))
        {
            return BadRequest(new { message = "PLC가 연결되어 있지 않습니다." });
        }

        try
        {
            await _plcService.WriteVariableAsync(variable.PlcConnectionId, variable.SymbolPath, dto.Value);
            return Ok(new { message = "값이 쓰여졌습니다." });
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }
}
