/*
 * Unit tests that call AlarmConditionEngine directly, with a null logger. A condition is either a
 * plain "Variable operator Value" text or a JSON tree of AND, OR, NOT and comparison nodes. It is
 * evaluated against a dictionary of current values keyed by symbol path. The tests cover
 * evaluation, the messages ValidateCondition gives for each kind of error, and the variables
 * GetReferencedVariables finds, including for broken input.
 */
using System.Globalization;
using CyneFen.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace CyneFen.Tests;

public class AlarmConditionEngineTests
{
    private readonly IAlarmConditionEngine _engine = new AlarmConditionEngine(NullLogger<AlarmConditionEngine>.Instance);

    /// <summary>
    /// Builds the path-to-value map the engine reads. A path given twice would make ToDictionary
    /// throw.
    /// </summary>
    private static Dictionary<string, object?> Values(params (string Path, object? Value)[] values) =>
        values.ToDictionary(v => v.Path, v => v.Value);

    [Fact]
    public void SimpleConditionFiresAboveTheLimitOnly()
    {
        // The comparison is strict: 101 > 100 fires, and 100 does not.
        Assert.True(_engine.EvaluateCondition("MAIN.nCounter > 100", Values(("MAIN.nCounter", 101))));
        Assert.False(_engine.EvaluateCondition("MAIN.nCounter > 100", Values(("MAIN.nCounter", 100))));
        Assert.True(_engine.ValidateCondition("MAIN.nCounter > 100").IsValid);
        // The referenced name is the text left of the operator, without the surrounding spaces.
        Assert.Equal(new[] { "MAIN.nCounter" }, _engine.GetReferencedVariables("MAIN.nCounter > 100"));
    }

    [Fact]
    public void SimpleConditionRules()
    {
        // ">=" is split before ">" and "=" is accepted as equality
        Assert.True(_engine.EvaluateCondition("MAIN.fTemp >= 80.5", Values(("MAIN.fTemp", 80.5))));
        // The value is a long (5L) and the limit the integer 5, and they compare equal.
        Assert.True(_engine.EvaluateCondition("MAIN.nCounter = 5", Values(("MAIN.nCounter", 5L))));
        // strings compare by text, and ordering operators do not apply to them
        Assert.True(_engine.EvaluateCondition("MAIN.sState == RUN", Values(("MAIN.sState", "RUN"))));
        Assert.True(_engine.EvaluateCondition("MAIN.sState != RUN", Values(("MAIN.sState", "STOP"))));
        // Ordinally, "STOP" sorts after "RUN", so a false here shows that ">" is not applied to
        // text at all.
        Assert.False(_engine.EvaluateCondition("MAIN.sState > RUN", Values(("MAIN.sState", "STOP"))));
        // a missing or null variable never fires, not even with "!="
        Assert.False(_engine.EvaluateCondition("MAIN.nOther != 1", Values(("MAIN.nCounter", 5))));
        Assert.False(_engine.EvaluateCondition("MAIN.nCounter != 1", Values(("MAIN.nCounter", null))));
        // Text with no operator never fires, even when a value is stored under exactly that text.
        Assert.False(_engine.EvaluateCondition("no operator here", Values(("no operator here", 1))));

        // a fractional limit written with a point reads the same where the decimal separator is a comma
        var culture = CultureInfo.CurrentCulture;
        // Under de-DE, a parse that used the current culture would read "80.5" as 805, and 100 >
        // 805 would not fire.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.True(_engine.EvaluateCondition("MAIN.fTemp > 80.5", Values(("MAIN.fTemp", 100.0))));
            // The same holds for a JSON comparison whose Value is the string "80.5".
            Assert.True(_engine.EvaluateCondition("""{"Type":"comparison","Variable":"MAIN.fTemp","Operator":">","Value":"80.5"}""", Values(("MAIN.fTemp", 100.0))));
        }
        finally
        {
            // The culture is restored in finally so that later tests in the same thread see the
            // original one.
            CultureInfo.CurrentCulture = culture;
        }
    }

    /// <summary>
    /// The tree is MAIN.nCounter &gt; 100 AND NOT(MAIN.bReset == true) AND (MAIN.sState == "RUN" OR
    /// MAIN.nCounter &gt;= 500). Its inner child uses Type "condition", and validation below still
    /// accepts the tree.
    /// </summary>
    private const string Tree = """
        {"Type":"AND","Children":[
          {"Type":"comparison","Variable":"MAIN.nCounter","Operator":">","Value":100},
          {"Type":"NOT","Children":[{"Type":"condition","Variable":"MAIN.bReset","Operator":"==","Value":true}]},
          {"Type":"OR","Children":[
            {"Type":"comparison","Variable":"MAIN.sState","Operator":"==","Value":"RUN"},
            {"Type":"comparison","Variable":"MAIN.nCounter","Operator":">=","Value":500}]}]}
        """;

    [Fact]
    public void JsonTreeCombinesAndOrNot()
    {
        var values = Values(("MAIN.nCounter", 150), ("MAIN.bReset", false), ("MAIN.sState", "RUN"));
        // 150 > 100, bReset is false and sState is RUN, so all three branches hold.
        Assert.True(_engine.EvaluateCondition(Tree, values));

        values["MAIN.bReset"] = true;
        // With bReset true, the NOT branch is false, which makes the whole AND false.
        Assert.False(_engine.EvaluateCondition(Tree, values));

        values["MAIN.bReset"] = false;
        values["MAIN.sState"] = "STOP";
        // "STOP" fails the first OR branch and 150 < 500 fails the second, so the OR is false.
        Assert.False(_engine.EvaluateCondition(Tree, values));
        values["MAIN.nCounter"] = 600;
        // 600 >= 500 satisfies the OR, and 600 > 100 keeps the first branch true.
        Assert.True(_engine.EvaluateCondition(Tree, values));

        // a variable missing from the values makes its comparison false
        values.Remove("MAIN.nCounter");
        // Without MAIN.nCounter, both comparisons that read it are false.
        Assert.False(_engine.EvaluateCondition(Tree, values));

        Assert.Equal((true, (string?)null), _engine.ValidateCondition(Tree));
        // Each variable is listed once, in order of first appearance, although MAIN.nCounter
        // occurs twice in the tree.
        Assert.Equal(new[] { "MAIN.nCounter", "MAIN.bReset", "MAIN.sState" }, _engine.GetReferencedVariables(Tree));
    }

    [Fact]
    public void JsonComparisonOperators()
    {
        // The value is put into the JSON unquoted, so string values must bring their own quotes.
        static string Node(string op, string value) =>
            $$"""{"Type":"comparison","Variable":"V","Operator":"{{op}}","Value":{{value}}}""";
        var values = Values(("V", "Motor overload"));
        Assert.True(_engine.EvaluateCondition(Node("contains", "\"overload\""), values));
        Assert.True(_engine.EvaluateCondition(Node("startswith", "\"Motor\""), values));
        Assert.False(_engine.EvaluateCondition(Node("endswith", "\"Motor\""), values));
        // numbers compare with a tolerance, whatever their CLR type
        Assert.True(_engine.EvaluateCondition(Node("eq", "100"), Values(("V", 100.00005))));
        // "<>" means not equal: 2.5f differs from 1.
        Assert.True(_engine.EvaluateCondition(Node("<>", "1"), Values(("V", 2.5f))));
        // An operator the engine does not know gives false rather than an exception.
        Assert.False(_engine.EvaluateCondition(Node("like", "1"), Values(("V", 1))));
    }

    [Theory]
    [InlineData("", "Condition cannot be empty")]
    [InlineData("MAIN.nCounter >", "Comparison value is missing")]
    [InlineData("> 5", "Variable name is missing")]
    [InlineData("MAIN.nCounter", "Invalid condition format. Use format: Variable > Value")]
    [InlineData("""{"Type":"XOR"}""", "Unknown condition type: XOR")]
    [InlineData("""{"Type":"AND","Children":[{"Type":"comparison","Variable":"A","Operator":">"}]}""", "AND requires at least 2 children")]
    [InlineData("""{"Type":"NOT","Children":[]}""", "NOT requires exactly 1 child")]
    [InlineData("""{"Type":"comparison","Operator":">"}""", "Comparison missing variable")]
    [InlineData("""{"Type":"comparison","Variable":"A"}""", "Comparison missing operator")]
    public void ValidateConditionReportsEachError(string condition, string error)
    {
        // ValidateCondition returns an (IsValid, Error) tuple, so both parts are compared at once.
        Assert.Equal((false, error), _engine.ValidateCondition(condition));
    }

    [Fact]
    public void BrokenJsonIsInvalidAndNeverFires()
    {
        const string broken = """{"Type":"AND","Children":[""";
        var (isValid, error) = _engine.ValidateCondition(broken);
        Assert.False(isValid);
        Assert.StartsWith("Invalid JSON", error);
        // Truncated JSON is not evaluated as a plain text condition: it gives false.
        Assert.False(_engine.EvaluateCondition(broken, Values(("A", 1))));
        Assert.Empty(_engine.GetReferencedVariables(broken));
        // A node of unknown type also evaluates to false instead of throwing.
        Assert.False(_engine.EvaluateCondition("""{"Type":"XOR"}""", Values(("A", 1))));
    }
}
