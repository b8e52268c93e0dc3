/*
 * Stored column of a log file definition, linking it to one PLC variable with a position and an
 * optional header name.
 */
namespace CyneFen.Shared.Models;

public class LogFileVariable
{
    public int Id { get; set; }
    public int LogFileDefinitionId { get; set; }
    public int PlcVariableId { get; set; }
    public PlcVariable? PlcVariable { get; set; }
    public int ColumnOrder { get; set; }
    public string? ColumnName { get; set; }
}
