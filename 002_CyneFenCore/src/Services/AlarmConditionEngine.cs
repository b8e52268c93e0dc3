/*
 * Decides whether an alarm condition holds for a set of variable values, checks a condition's
 * syntax, and lists the variables it names. A condition is either a one-line "Variable op Value"
 * string or a JSON tree of ConditionNode objects. Text whose first non-blank character is "{" is
 * read as JSON. All other text takes the simple path. The public methods pick the format, then
 * hand off to recursive helpers that share ConvertToDouble for numeric coercion. The engine keeps
 * no state apart from the injected logger, so one instance can serve any number of calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyneFen.Shared.Models;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace CyneFen.Core.Services
{
    /// <summary>
    /// Evaluates condition expressions for alarm logic
    /// Supports simple expressions like: Position > 100
    /// </summary>
    public class AlarmConditionEngine : IAlarmConditionEngine
    {
        /// <summary>
        /// Receives evaluation and parsing failures, because the public methods return false or a
        /// tuple and never rethrow.
        /// </summary>
        private readonly ILogger<AlarmConditionEngine> _logger;

        public AlarmConditionEngine(ILogger<AlarmConditionEngine> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Evaluate a condition with variable values
        /// </summary>
        public bool EvaluateCondition(string condition, Dictionary<string, object> variableValues)
        {
            // Any exception, including a null condition failing at TrimStart or malformed JSON, is
            // logged and turned into false, so an unreadable condition never raises an alarm.
            try
            {
                // Parse JSON condition if present
                if (!condition.TrimStart().StartsWith("{"))
                {
                    // Simple syntax format: "Variable > Value"
                    return EvaluateSimpleCondition(condition, variableValues);
                }

                var node = JsonSerializer.Deserialize<ConditionNode>(condition);
                // Deserializing the JSON literal "null" yields a null node rather than an
                // exception, which is why this check is needed.
                if (node == null)
                {
                    _logger.LogWarning("Failed to parse condition: {Condition}", condition);
                    return false;
                }

                return EvaluateNode(node, variableValues);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error evaluating condition: {Condition}", condition);
                return false;
            }
        }

        /// <summary>
        /// Validate a condition
        /// </summary>
        public (bool IsValid, string? Error) ValidateCondition(string condition)
        {
            try
            {
                // Null or blank input is rejected here before TrimStart runs, so validation
                // reports a message where evaluation would only log an error.
                if (string.IsNullOrWhiteSpace(condition))
                {
                    return (false, "Condition cannot be empty");
                }

                // Check simple syntax: "Variable > Value"
                if (!condition.TrimStart().StartsWith("{"))
                {
                    // Validation of the simple form is looser than evaluation: it only needs an
                    // operator with text on both sides.
                    return ValidateSimpleCondition(condition);
                }

                var node = JsonSerializer.Deserialize<ConditionNode>(condition);
                if (node == null)
                {
                    return (false, "Invalid condition format");
                }

                var validationResult = ValidateNode(node);
                return validationResult;
            }
            catch (JsonException ex)
            {
                // JsonException must be caught before the general Exception clause, so that parse
                // errors get their own message prefix.
                return (false, $"Invalid JSON: {ex.Message}");
            }
            catch (Exception ex)
            {
                return (false, $"Validation error: {ex.Message}");
            }
        }

        /// <summary>
        /// Extract variable names referenced in condition
        /// </summary>
        public List<string> GetReferencedVariables(string condition)
        {
            // The list stays empty when parsing fails, so callers receive no variables rather than
            // an exception.
            var variables = new List<string>();

            try
            {
                if (!condition.TrimStart().StartsWith("{"))
                {
                    // Simple syntax: Extract first part before operator
                    var parts = condition.Split(new[] { '>', '<', '=', '!', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Splitting on operator characters and spaces keeps the first token, so
                    // "Position > 100" yields "Position".
                    if (parts.Length > 0)
                    {
                        variables.Add(parts[0].Trim());
                    }
                    return variables;
                }

                var node = JsonSerializer.Deserialize<ConditionNode>(condition);
                if (node != null)
                {
                    CollectVariables(node, variables);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error extracting variables from condition: {Condition}", condition);
            }

            // Distinct removes names that several comparisons share and keeps the order in which
            // they first appear.
            return variables.Distinct().ToList();
        }

        // Helper methods

        private bool EvaluateNode(ConditionNode node, Dictionary<string, object> variableValues)
        {
            // Type is matched case-insensitively, and a null Type falls to the default branch and
            // yields false.
            switch (node.Type?.ToLower())
            {
                case "and":
                    // An empty AND is true and an empty OR is false, the usual identities for
                    // conjunction and disjunction. All and Any stop at the first child that
                    // settles the result.
                    if (node.Children == null || node.Children.Count == 0)
                        return true;
                    return node.Children.All(child => EvaluateNode(child, variableValues));

                case "or":
                    if (node.Children == null || node.Children.Count == 0)
                        return false;
                    return node.Children.Any(child => EvaluateNode(child, variableValues));

                case "not":
                    // NOT with no children evaluates to true, and only the first child is negated
                    // even when there are more.
                    if (node.Children == null || node.Children.Count == 0)
                        return true;
                    return !EvaluateNode(node.Children[0], variableValues);

                case "comparison":
                case "condition":
                    return EvaluateComparison(node, variableValues);

                default:
                    _logger.LogWarning("Unknown condition type: {Type}", node.Type);
                    return false;
            }
        }

        /// <summary>
        /// Compares one variable against node.Value. Numbers are tried first, and string comparison
        /// follows only when either side fails to convert.
        /// </summary>
        private bool EvaluateComparison(ConditionNode node, Dictionary<string, object> variableValues)
        {
            if (string.IsNullOrEmpty(node.Variable))
            {
                _logger.LogWarning("Comparison node missing variable");
                return false;
            }

            // A missing or null variable makes every comparison false, including "ne".
            if (!variableValues.TryGetValue(node.Variable, out var variableValue) || variableValue == null)
            {
                _logger.LogDebug("Variable not found or null: {Variable}", node.Variable);
                return false;
            }

            var expectedValue = node.Value;
            // A null Operator defaults to equality. Symbolic and word operators are both accepted
            // in lower case.
            var op = node.Operator?.ToLower() ?? "eq";

            try
            {
                // Numeric comparison
                var varNum = ConvertToDouble(variableValue);
                var expNum = ConvertToDouble(expectedValue);

                // Equality uses a tolerance of 0.0001. For example, 100.00005 against 100 differs
                // by 0.00005, so "eq" is true. When both sides are numeric, the string operators
                // such as "contains" reach the default arm and give false.
                if (varNum != null && expNum != null)
                {
                    return op switch
                    {
                        "eq" or "==" or "=" => Math.Abs(varNum.Value - expNum.Value) < 0.0001,
                        "ne" or "!=" or "<>" => Math.Abs(varNum.Value - expNum.Value) >= 0.0001,
                        "gt" or ">" => varNum.Value > expNum.Value,
                        ">=" or "gte" => varNum.Value >= expNum.Value,
                        "lt" or "<" => varNum.Value < expNum.Value,
                        "<=" or "lte" => varNum.Value <= expNum.Value,
                        _ => false
                    };
                }

                // String comparison
                var varStr = variableValue.ToString();
                // A null Value gives a null expected string, so "eq" against any non-null text is
                // false, and "contains", "startswith" and "endswith" test against "" instead.
                var expStr = expectedValue?.ToString();

                return op switch
                {
                    "eq" or "==" or "=" => varStr == expStr,
                    "ne" or "!=" or "<>" => varStr != expStr,
                    "contains" => varStr?.Contains(expStr ?? "") ?? false,
                    "startswith" => varStr?.StartsWith(expStr ?? "") ?? false,
                    "endswith" => varStr?.EndsWith(expStr ?? "") ?? false,
                    _ => false
                };
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error comparing values for {Variable}", node.Variable);
                return false;
            }
        }

        /// <summary>
        /// The operators are scanned in a fixed order, so two-character operators win over their
        /// one-character prefixes. For "Position &gt; 100" with Position = 150, no two-character
        /// operator occurs, "&gt;" is found at index 9, the name is "Position", the literal is
        /// "100", and 150 &gt; 100 is true.
        /// </summary>
        private bool EvaluateSimpleCondition(string condition, Dictionary<string, object> variableValues)
        {
            // Parse simple syntax: "Variable > Value"
            var operators = new[] { ">=", "<=", "!=", "==", ">", "<", "=" };

            foreach (var op in operators)
            {
                var index = condition.IndexOf(op, StringComparison.Ordinal);
                // A match must come after at least one character. An operator at index 0 or absent
                // is skipped, and the loop tries the next operator.
                if (index > 0)
                {
                    var variableName = condition.Substring(0, index).Trim();
                    var valueStr = condition.Substring(index + op.Length).Trim();

                    if (!variableValues.TryGetValue(variableName, out var varValue) || varValue == null)
                    {
                        return false;
                    }

                    // The variable can be any type ConvertToDouble knows, including bool and
                    // numeric strings.
                    var varNum = ConvertToDouble(varValue);
                    // The literal is read with the invariant culture, so a point is always the
                    // decimal separator.
                    var valNum = double.TryParse(valueStr, CultureInfo.InvariantCulture, out var val) ? val : (double?)null;

                    // Non-numeric operands only support equality and inequality, compared as
                    // exact, case-sensitive text.
                    if (varNum != null && valNum != null)
                    {
                        return op switch
                        {
                            ">" => varNum.Value > valNum.Value,
                            "<" => varNum.Value < valNum.Value,
                            ">=" => varNum.Value >= valNum.Value,
                            "<=" => varNum.Value <= valNum.Value,
                            "=" or "==" => Math.Abs(varNum.Value - valNum.Value) < 0.0001,
                            "!=" => Math.Abs(varNum.Value - valNum.Value) >= 0.0001,
                            _ => false
                        };
                    }
                    else
                    {
                        // String comparison for non-numeric values
                        return op switch
                        {
                            "=" or "==" => varValue.ToString() == valueStr,
                            "!=" => varValue.ToString() != valueStr,
                            _ => false
                        };
                    }
                }
            }

            // Reached when no operator appears after the start of the text, so a condition without
            // an operator is false.
            return false;
        }

        private (bool IsValid, string? ErrorMessage) ValidateSimpleCondition(string condition)
        {
            var operators = new[] { ">=", "<=", "!=", "==", ">", "<", "=" };

            foreach (var op in operators)
            {
                // Contains finds an operator anywhere, including at the start, so "> 5" is caught
                // below as a missing variable rather than falling through.
                if (condition.Contains(op))
                {
                    // Splitting into at most two parts keeps any later operator characters in the
                    // value part.
                    var parts = condition.Split(new[] { op }, 2, StringSplitOptions.None);
                    if (parts.Length == 2)
                    {
                        var variable = parts[0].Trim();
                        var value = parts[1].Trim();

                        if (string.IsNullOrEmpty(variable))
                        {
                            return (false, "Variable name is missing");
                        }

                        if (string.IsNullOrEmpty(value))
                        {
                            return (false, "Comparison value is missing");
                        }

                        return (true, null);
                    }
                }
            }

            // No listed operator occurs anywhere in the text.
            return (false, "Invalid condition format. Use format: Variable > Value");
        }

        private (bool IsValid, string? ErrorMessage) ValidateNode(ConditionNode node)
        {
            switch (node.Type?.ToLower())
            {
                case "and":
                case "or":
                    // Validation asks for at least two children for AND and OR, although
                    // evaluation tolerates fewer. Type is non-null here because it matched a case,
                    // so ToUpper is reached only with a value.
                    if (node.Children == null || node.Children.Count < 2)
                    {
                        return (false, $"{node.Type.ToUpper()} requires at least 2 children");
                    }
                    foreach (var child in node.Children)
                    {
                        var (isValid, error) = ValidateNode(child);
                        if (!isValid) return (false, error);
                    }
                    return (true, null);

                case "not":
                    // NOT must have exactly one child, the one that evaluation negates.
                    if (node.Children == null || node.Children.Count != 1)
                    {
                        return (false, "NOT requires exactly 1 child");
                    }
                    return ValidateNode(node.Children[0]);

                // Value is not checked here, so a comparison with no value still validates.
                case "comparison":
                case "condition":
                    if (string.IsNullOrEmpty(node.Variable))
                    {
                        return (false, "Comparison missing variable");
                    }
                    if (string.IsNullOrEmpty(node.Operator))
                    {
                        return (false, "Comparison missing operator");
                    }
                    return (true, null);

                default:
                    return (false, $"Unknown condition type: {node.Type}");
            }
        }

        /// <summary>
        /// Walks the whole tree depth-first, adding every non-empty Variable, duplicates included,
        /// for the caller to dedupe.
        /// </summary>
        private void CollectVariables(ConditionNode node, List<string> variables)
        {
            if (!string.IsNullOrEmpty(node.Variable))
            {
                variables.Add(node.Variable);
            }

            if (node.Children != null)
            {
                foreach (var child in node.Children)
                {
                    CollectVariables(child, variables);
                }
            }
        }

        /// <summary>
        /// Maps a value to a double, or null when it has no numeric reading, so callers can fall
        /// back to string comparison. Booleans count as 1 and 0, so true equals 1. Strings are
        /// parsed with the invariant culture, so "3.5" is three and a half whatever the host
        /// culture.
        /// </summary>
        private double? ConvertToDouble(object value)
        {
            // A JsonElement is read by its kind: numbers and booleans convert, strings are parsed
            // like plain strings, and objects, arrays and null give null.
            return value switch
            {
                double d => d,
                float f => f,
                int i => i,
                long l => l,
                short s => s,
                byte b => b,
                decimal dec => (double)dec,
                bool bo => bo ? 1.0 : 0.0,
                string str => double.TryParse(str, CultureInfo.InvariantCulture, out var d) ? d : (double?)null,
                JsonElement je => je.ValueKind switch
                {
                    JsonValueKind.Number => je.GetDouble(),
                    JsonValueKind.True => 1.0,
                    JsonValueKind.False => 0.0,
                    JsonValueKind.String => double.TryParse(je.GetString(), CultureInfo.InvariantCulture, out var d) ? d : (double?)null,
                    _ => null
                },
                _ => null
            };
        }
    }
}
