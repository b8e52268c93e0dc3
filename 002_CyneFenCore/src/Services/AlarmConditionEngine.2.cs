using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using CyneFen.Core.Interfaces;

namespace CyneFen.Core.Services;

/// <summary>
/// Engine for evaluating alarm conditions
/// Supports simple conditions (single variable) and complex conditions (JSON tree with AND/OR/NOT)
/// </summary>
public interface IAlarmConditionEngine
{
    /// <summary>
    /// Evaluate a condition string against current variable values
    /// </summary>
    bool EvaluateCondition(string condition, Dictionary<string, object?> variableValues);

    /// <summary>
    /// Validate a condition string
    /// </summary>
    (bool IsValid, string? Error) ValidateCondition(string condition);

    /// <summary>
    /// Get all variable paths referenced in a condition
    /// </summary>
    List<string> GetReferencedVariables(string condition);
}

/// <summary>
/// Condition node structure for parsing
/// </summary>
public class ConditionNode
{
    // Group node properties
    public string? Type { get; set; }  // "AND", "OR", "NOT"
    /// <summary>
    /// Used only when Type is AND, OR or NOT; a group node leaves Variable, Operator and Value
    /// unset, and a variable node leaves Children unset.
    /// </summary>
    public List<ConditionNode>? Children { get; set; }

    // Variable node properties
    public string? Variable { get; set; }  // Symbol path
    /// <summary>
    /// Only the six listed operators are expected; Value is typed object because JSON
    /// deserialization can give it as a number, a string or a boolean.
    /// </summary>
    public string? Operator { get; set; }  // ">", "<", "==", "!=", ">=", "<="
    public object? Value { get; set; }     // Comparison value
}
