/*
 * Exposes HTTP endpoints over log file definitions stored through an EF Core context, the PLC
 * variables attached to each definition as ordered columns, and the files found in each
 * definition's folder. Every action that writes to the database calls the file logging service's
 * ReloadConfigurationAsync after SaveChangesAsync has returned. All routes require an
 * authenticated user, and those that change definitions or variables also require the Admin role.
 * The file endpoints resolve the definition's FilePath, with relative paths taken against the
 * application base directory. Before a file is opened, its full path is checked against that
 * folder, and the file is opened with shared read-write access.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using CyneFen.Core.Interfaces;
using CyneFen.Infrastructure.Data;
using CyneFen.Shared.DTOs;
using CyneFen.Shared.Models;

namespace CyneFen.Web.Controllers;

/// <summary>
/// 로그 파일 정의 컨트롤러
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class LogFilesController : ControllerBase
{
    private readonly ApplicationDbContext _dbContext;
    /// <summary>
    /// Used both to trigger reloads after each change and to report logger statuses; no database
    /// access goes through it.
    /// </summary>
    private readonly IFileLoggingService _fileLoggingService;

    public LogFilesController(ApplicationDbContext dbContext, IFileLoggingService fileLoggingService)
    {
        _dbContext = dbContext;
        _fileLoggingService = fileLoggingService;
    }

    /// <summary>
    /// 모든 로그 파일 정의 조회
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<IEnumerable<LogFileDefinitionDto>>> GetAll()
    {
        // MapToDto reads Variables and each variable's PlcVariable, so both are loaded in this
        // single query; the definitions are sorted by Name before mapping.
        var logFiles = await _dbContext.LogFileDefinitions
            .Include(l => l.Variables)
                .ThenInclude(v => v.PlcVariable)
            .OrderBy(l => l.Name)
            .ToListAsync();

        // MapToDto also sorts each definition's variables by ColumnOrder.
        return Ok(logFiles.Select(MapToDto));
    }

    /// <summary>
    /// ID로 로그 파일 정의 조회
    /// </summary>
    [HttpGet("{id}")]
    public async Task<ActionResult<LogFileDefinitionDto>> GetById(int id)
    {
        var logFile = await _dbContext.LogFileDefinitions
            .Include(l => l.Variables)
                .ThenInclude(v => v.PlcVariable)
            .FirstOrDefaultAsync(l => l.Id == id);

        if (logFile == null)
            return NotFound();

        return Ok(MapToDto(logFile));
    }

    /// <summary>
    /// 로그 파일 정의 생성
    /// </summary>
    [HttpPost]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<LogFileDefinitionDto>> Create([FromBody] LogFileDefinitionCreateDto dto)
    {
        // 이름 중복 체크
        var exists = await _dbContext.LogFileDefinitions.AnyAsync(l => l.Name == dto.Name);
        // The uniqueness check is a separate query before the insert, and equality follows the
        // database's string comparison for Name.
        if (exists)
            return BadRequest(new { message = "동일한 이름의 로그 파일이 이미 존재합니다." });

        // CreatedAt is stamped in UTC and UpdatedAt is left unset; Id is assigned by the database
        // during SaveChangesAsync.
        var logFile = new LogFileDefinition
        {
            Name = dto.Name,
            Description = dto.Description,
            FilePath = dto.FilePath,
            FileNamePattern = dto.FileNamePattern,
            LogIntervalMs = dto.LogIntervalMs,
            LogOnChangeOnly = dto.LogOnChangeOnly,
            IsEnabled = dto.IsEnabled,
            Delimiter = dto.Delimiter,
            IncludeHeader = dto.IncludeHeader,
            TimestampFormat = dto.TimestampFormat,
            MaxFileSizeMb = dto.MaxFileSizeMb,
            RetentionDays = dto.RetentionDays,
            CreatedAt = DateTime.UtcNow
        };

        _dbContext.LogFileDefinitions.Add(logFile);
        // The reload below runs only after the save returns, so if SaveChangesAsync throws, no
        // reload is requested.
        await _dbContext.SaveChangesAsync();

        // 설정 리로드
        await _fileLoggingService.ReloadConfigurationAsync();

        // Returns 201 with a Location header built from GetById and the Id that became available
        // after the save.
        return CreatedAtAction(nameof(GetById), new { id = logFile.Id }, MapToDto(logFile));
    }

    /// <summary>
    /// 로그 파일 정의 수정
    /// </summary>
    [HttpPut("{id}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> Update(int id, [FromBody] LogFileDefinitionUpdateDto dto)
    {
        // FindAsync loads by key without variables, because only scalar fields of the definition
        // are changed here.
        var logFile = await _dbContext.LogFileDefinitions.FindAsync(id);
        if (logFile == null)
            return NotFound();

        // 이름 변경 시 중복 체크
        if (dto.Name != null)
        {
            // The row being edited is excluded from the check, so resending its current name
            // passes, while taking another definition's name returns 400.
            var exists = await _dbContext.LogFileDefinitions.AnyAsync(l => l.Name == dto.Name && l.Id != id);
            if (exists)
                return BadRequest(new { message = "동일한 이름의 로그 파일이 이미 존재합니다." });
            logFile.Name = dto.Name;
        }

        // A partial update: a null or missing field leaves the stored value as is, so no field can
        // be cleared to null through this action, though an empty string is written.
        if (dto.Description != null) logFile.Description = dto.Description;
        if (dto.FilePath != null) logFile.FilePath = dto.FilePath;
        if (dto.FileNamePattern != null) logFile.FileNamePattern = dto.FileNamePattern;
        if (dto.LogIntervalMs.HasValue) logFile.LogIntervalMs = dto.LogIntervalMs.Value;
        if (dto.LogOnChangeOnly.HasValue) logFile.LogOnChangeOnly = dto.LogOnChangeOnly.Value;
        if (dto.IsEnabled.HasValue) logFile.IsEnabled = dto.IsEnabled.Value;
        if (dto.Delimiter != null) logFile.Delimiter = dto.Delimiter;
        if (dto.IncludeHeader.HasValue) logFile.IncludeHeader = dto.IncludeHeader.Value;
        if (dto.TimestampFormat != null) logFile.TimestampFormat = dto.TimestampFormat;
        if (dto.MaxFileSizeMb.HasValue) logFile.MaxFileSizeMb = dto.MaxFileSizeMb.Value;
        if (dto.RetentionDays.HasValue) logFile.RetentionDays = dto.RetentionDays.Value;

        // UpdatedAt is stamped even when the body changed nothing.
        logFile.UpdatedAt = DateTime.UtcNow;
        await _dbContext.SaveChangesAsync();

        // 설정 리로드
        await _fileLoggingService.ReloadConfigurationAsync();

        return NoContent();
    }

    /// <summary>
    /// 로그 파일 정의 삭제
    /// </summary>
    [HttpDelete("{id}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> Delete(int id)
    {
        // Looked up by key only; whether its LogFileVariables rows go with it depends on the
        // model's delete configuration.
        var logFile = await _dbContext.LogFileDefinitions.FindAsync(id);
        if (logFile == null)
            return NotFound();

        _dbContext.LogFileDefinitions.Remove(logFile);
        await _dbContext.SaveChangesAsync();

        // 설정 리로드
        await _fileLoggingService.ReloadConfigurationAsync();

        return NoContent();
    }

    /// <summary>
    /// 로그 파일에 추가된 변수 목록
    /// </summary>
    [HttpGet("{id}/variables")]
    public async Task<ActionResult<IEnumerable<LogFileVariableDto>>> GetVariables(int id)
    {
        // Returns 404 for an unknown definition; a known definition with no variables yields an
        // empty list.
        var logFile = await _dbContext.LogFileDefinitions
            .Include(l => l.Variables)
                .ThenInclude(v => v.PlcVariable)
            .FirstOrDefaultAsync(l => l.Id == id);

        if (logFile == null)
            return NotFound();

        // Sorted by ColumnOrder; VariableName and SymbolPath come out null when a row has no
        // loaded PlcVariable.
        var variables = logFile.Variables
            .OrderBy(v => v.ColumnOrder)
            .Select(v => new LogFileVariableDto
            {
                Id = v.Id,
                LogFileDefinitionId = v.LogFileDefinitionId,
                PlcVariableId = v.PlcVariableId,
                VariableName = v.PlcVariable?.DisplayName,
                SymbolPath = v.PlcVariable?.SymbolPath,
                ColumnOrder = v.ColumnOrder,
                ColumnName = v.ColumnName
            });

        return Ok(variables);
    }

    /// <summary>
    /// 로그 파일에 변수 추가
    /// </summary>
    [HttpPost("{id}/variables")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<LogFileVariableDto>> AddVariable(int id, [FromBody] LogFileVariableCreateDto dto)
    {
        // Checks run in order: unknown definition gives 404, unknown PLC variable gives 400, an
        // already attached pairing gives 400.
        var logFile = await _dbContext.LogFileDefinitions.FindAsync(id);
        if (logFile == null)
            return NotFound(new { message = "로그 파일을 찾을 수 없습니다." });

        var plcVariable = await _dbContext.PlcVariables.FindAsync(dto.PlcVariableId);
        if (plcVariable == null)
            return BadRequest(new { message = "PLC 변수를 찾을 수 없습니다." });

        // 중복 체크
        var exists = await _dbContext.LogFileVariables
            .AnyAsync(v => v.LogFileDefinitionId == id && v.PlcVariableId == dto.PlcVariableId);
        if (exists)
            return BadRequest(new { message = "이미 추가된 변수입니다." });

        // ColumnOrder and ColumnName are stored exactly as sent.
        var variable = new LogFileVariable
        {
            LogFileDefinitionId = id,
            PlcVariableId = dto.PlcVariableId,
            ColumnOrder = dto.ColumnOrder,
            ColumnName = dto.ColumnName
        };

        _dbContext.LogFileVariables.Add(variable);
        await _dbContext.SaveChangesAsync();

        // 설정 리로드
        await _fileLoggingService.ReloadConfigurationAsync();

        // Answers 200 rather than 201, and the names come from the PlcVariable already fetched
        // above instead of a new query.
        return Ok(new LogFileVariableDto
        {
            Id = variable.Id,
            LogFileDefinitionId = variable.LogFileDefinitionId,
            PlcVariableId = variable.PlcVariableId,
            VariableName = plcVariable.DisplayName,
            SymbolPath = plcVariable.SymbolPath,
            ColumnOrder = variable.ColumnOrder,
            ColumnName = variable.ColumnName
        });
    }

    /// <summary>
    /// 로그 파일에서 변수 제거
    /// </summary>
    [HttpDelete("{id}/variables/{variableId}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> RemoveVariable(int id, int variableId)
    {
        // Both ids must match, so a variable id that belongs to another definition returns 404.
        var variable = await _dbContext.LogFileVariables
            .FirstOrDefaultAsync(v => v.LogFileDefinitionId == id && v.Id == variableId);

        if (variable == null)
            return NotFound();

        _dbContext.LogFileVariables.Remove(variable);
        await _dbContext.SaveChangesAsync();

        // 설정 리로드
        await _fileLoggingService.ReloadConfigurationAsync();

        return NoContent();
    }

    /// <summary>
    /// 변수 순서 변경
    /// </summary>
    [HttpPut("{id}/variables/reorder")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> ReorderVariables(int id, [FromBody] List<int> variableIds)
    {
        var variables = await _dbContext.LogFileVariables
            .Where(v => v.LogFileDefinitionId == id)
            .ToListAsync();

        // The position in the posted list becomes ColumnOrder: for [7, 3, 9], variable 7 gets 0, 3
        // gets 1 and 9 gets 2. Ids not attached to this definition are skipped, unlisted variables
        // keep their old order, and a repeated id keeps its last position.
        for (int i = 0; i < variableIds.Count; i++)
        {
            var variable = variables.FirstOrDefault(v => v.Id == variableIds[i]);
            if (variable != null)
            {
                variable.ColumnOrder = i;
            }
        }

        // An unknown definition id yields an empty list here, and the action still saves, reloads
        // and returns 204.
        await _dbContext.SaveChangesAsync();

        // 설정 리로드
        await _fileLoggingService.ReloadConfigurationAsync();

        return NoContent();
    }

    /// <summary>
    /// 로그 파일 목록 조회 (저장된 CSV 파일들)
    /// </summary>
    [HttpGet("{id}/files")]
    public async Task<ActionResult<IEnumerable<LogFileInfoDto>>> GetLogFiles(int id)
    {
        var logFile = await _dbContext.LogFileDefinitions.FindAsync(id);
        if (logFile == null)
            return NotFound();

        // A relative path such as "Logs" becomes the Logs folder under AppContext.BaseDirectory;
        // the same resolution is repeated in the content and download actions.
        var basePath = logFile.FilePath;
        if (!Path.IsPathRooted(basePath))
        {
            basePath = Path.Combine(AppContext.BaseDirectory, basePath);
        }

        // A folder that does not exist yet gives an empty list rather than 404.
        if (!Directory.Exists(basePath))
            return Ok(new List<LogFileInfoDto>());

        // Only the top directory is listed, and the extension test is case-sensitive, so
        // "data.CSV" is left out. The newest 100 files by LastWriteTime are returned, with local
        // times from FileInfo.
        var files = Directory.GetFiles(basePath, "*.*")
            .Where(f => f.EndsWith(".csv") || f.EndsWith(".txt") || f.EndsWith(".log"))
            .Select(f => new FileInfo(f))
            .OrderByDescending(f => f.LastWriteTime)
            .Take(100)
            .Select(f => new LogFileInfoDto
            {
                FileName = f.Name,
                FilePath = f.FullName,
                SizeBytes = f.Length,
                LastModified = f.LastWriteTime,
                CreatedAt = f.CreationTime
            });

        return Ok(files);
    }

    /// <summary>
    /// 로그 파일 내용 조회
    /// </summary>
    [HttpGet("{id}/files/content")]
    public async Task<ActionResult<LogFileContentDto>> GetLogFileContent(
        int id,
        [FromQuery] string fileName,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 100)
    {
        var logFile = await _dbContext.LogFileDefinitions.FindAsync(id);
        if (logFile == null)
            return NotFound();

        var basePath = logFile.FilePath;
        if (!Path.IsPathRooted(basePath))
        {
            basePath = Path.Combine(AppContext.BaseDirectory, basePath);
        }

        // If fileName is itself rooted, Path.Combine returns it unchanged, and ".." segments are
        // kept, which is why the resolved full path is compared below.
        var filePath = Path.Combine(basePath, fileName);

        // 보안: 경로 탐색 방지
        var fullPath = Path.GetFullPath(filePath);
        // The trailing separator stops a sibling folder from passing: with base "C:\app\Logs\", a
        // path in "C:\app\Logs2" does not match even though it shares the prefix "C:\app\Logs".
        var baseFullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(basePath)) + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase))
            return BadRequest(new { message = "잘못된 파일 경로입니다." });

        if (!System.IO.File.Exists(filePath))
            return NotFound(new { message = "파일을 찾을 수 없습니다." });

        try
        {
            var allLines = new List<string>();
            // FileShare.ReadWrite lets the file open while another handle is still writing to it;
            // the whole file is read into memory before paging.
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(fileStream))
            {
                string? line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    allLines.Add(line);
                }
            }

            var totalLines = allLines.Count;
            // The first line is always returned as Headers and left out of paging; an empty file
            // gives an empty header and zero pages.
            var headers = allLines.Count > 0 ? allLines[0] : "";
            var dataLines = allLines.Skip(1).ToArray();
            var totalDataLines = dataLines.Length;
            // 250 data lines with pageSize 100 give 2.5, rounded up to 3 pages.
            var totalPages = (int)Math.Ceiling(totalDataLines / (double)pageSize);

            // 역순으로 페이징 (최신 데이터 우선)
            var skip = (page - 1) * pageSize;
            // Reversed so page 1 holds the newest lines: with 250 data lines, page 3 skips 200 and
            // returns the oldest 50, newest of those first.
            var lines = dataLines.Reverse().Skip(skip).Take(pageSize).ToList();

            return Ok(new LogFileContentDto
            {
                FileName = fileName,
                Headers = headers,
                Lines = lines,
                TotalLines = totalDataLines,
                Page = page,
                PageSize = pageSize,
                TotalPages = totalPages,
                Delimiter = logFile.Delimiter
            });
        }
        catch (Exception ex)
        {
            // Any exception while reading becomes a 400 that carries the exception message.
            return BadRequest(new { message = $"파일 읽기 오류: {ex.Message}" });
        }
    }

    /// <summary>
    /// 로그 파일 다운로드
    /// </summary>
    [HttpGet("{id}/files/download")]
    public async Task<IActionResult> DownloadLogFile(int id, [FromQuery] string fileName)
    {
        var logFile = await _dbContext.LogFileDefinitions.FindAsync(id);
        if (logFile == null)
            return NotFound();

        var basePath = logFile.FilePath;
        if (!Path.IsPathRooted(basePath))
        {
            basePath = Path.Combine(AppContext.BaseDirectory, basePath);
        }

        var filePath = Path.Combine(basePath, fileName);

        // 보안: 경로 탐색 방지
        var fullPath = Path.GetFullPath(filePath);
        var baseFullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(basePath)) + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase))
            return BadRequest(new { message = "잘못된 파일 경로입니다." });

        if (!System.IO.File.Exists(filePath))
            return NotFound(new { message = "파일을 찾을 수 없습니다." });

        // The content type is text/csv for every file, including .txt and .log files.
        var contentType = "text/csv";
        byte[] bytes;
        using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            // The buffer is sized from the file length at the moment of opening, and the whole
            // file is held in memory.
            bytes = new byte[fileStream.Length];
            await fileStream.ReadAsync(bytes, 0, bytes.Length);
        }

        // Passing fileName makes the response a download under that name.
        return File(bytes, contentType, fileName);
    }

    /// <summary>
    /// 로거 상태 조회
    /// </summary>
    [HttpGet("status")]
    public ActionResult<IReadOnlyDictionary<int, FileLoggerStatus>> GetLoggerStatuses()
    {
        // Comes straight from the service without touching the database, keyed by the int keys the
        // service returns.
        var statuses = _fileLoggingService.GetLoggerStatuses();
        return Ok(statuses);
    }

    /// <summary>
    /// Copies the scalar fields, but not UpdatedAt, and the variables ordered by ColumnOrder. It
    /// maps only what is already in Variables: the full set loaded by GetAll and GetById, or the
    /// collection of a definition that Create has just added.
    /// </summary>
    private static LogFileDefinitionDto MapToDto(LogFileDefinition logFile)
    {
        return new LogFileDefinitionDto
        {
            Id = logFile.Id,
            Name = logFile.Name,
            Description = logFile.Description,
            FilePath = logFile.FilePath,
            FileNamePattern = logFile.FileNamePattern,
            LogIntervalMs = logFile.LogIntervalMs,
            LogOnChangeOnly = logFile.LogOnChangeOnly,
            IsEnabled = logFile.IsEnabled,
            Delimiter = logFile.Delimiter,
            IncludeHeader = logFile.IncludeHeader,
            TimestampFormat = logFile.TimestampFormat,
            MaxFileSizeMb = logFile.MaxFileSizeMb,
            RetentionDays = logFile.RetentionDays,
            CreatedAt = logFile.CreatedAt,
            Variables = logFile.Variables.OrderBy(v => v.ColumnOrder).Select(v => new LogFileVariableDto
            {
                Id = v.Id,
                LogFileDefinitionId = v.LogFileDefinitionId,
                PlcVariableId = v.PlcVariableId,
                VariableName = v.PlcVariable?.DisplayName,
                SymbolPath = v.PlcVariable?.SymbolPath,
                ColumnOrder = v.ColumnOrder,
                ColumnName = v.ColumnName
            }).ToList()
        };
    }
}
