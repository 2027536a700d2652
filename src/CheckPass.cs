/*
 * Turns a ruleset into one batch of criteria and evaluates them together against the drawing and
 * the optional lint result. Each evaluated item is then relabelled with its rule's id and
 * description. ToDto shapes the report into an anonymous object with a pass/fail summary.
 */
using System.Collections.Generic;
using System.Linq;

namespace CadCore;

public sealed record RuleResult(string RuleId, string Desc, bool Satisfied, double? Actual, double[] Expected, string Message);
public sealed record CheckReport(string RulesetId, RuleResult[] Results, int Total, int Failed);

/// <summary>
/// Runs a ruleset over drawing entities by reusing IntentCheck criteria per rule.
/// </summary>
public static class CheckPass
{
    public static CheckReport Run(IReadOnlyList<CadEntity> drawing, Ruleset ruleset, DrawLintResult? lint = null)
    {
        var criteria = ruleset.Rules.Select(r => r.Check).ToList();
        var evaluated = IntentCheck.Evaluate(drawing, criteria, lint);
        // Items are matched to rules by position, so Evaluate must return one item per criterion,
        // in the same order.
        var ruleResults = new RuleResult[ruleset.Rules.Count];
        for (int i = 0; i < ruleset.Rules.Count; i++)
        {
            var rule = ruleset.Rules[i];
            var item = evaluated.Items[i];
            ruleResults[i] = new RuleResult(rule.Id, rule.Desc, item.Satisfied, item.Actual, item.Expected, item.Message);
        }
        // Three rules with one unsatisfied give Total 3 and Failed 1.
        return new CheckReport(ruleset.Id, ruleResults, ruleResults.Length, ruleResults.Count(r => !r.Satisfied));
    }

    /// <summary>
    /// Status is fixed at ok, and passed is derived as Total minus Failed.
    /// </summary>
    public static object ToDto(CheckReport r) => new
    {
        status = "ok",
        rulesetId = r.RulesetId,
        summary = new { total = r.Total, failed = r.Failed, passed = r.Total - r.Failed },
        rules = r.Results.Select(rr => new { ruleId = rr.RuleId, desc = rr.Desc, satisfied = rr.Satisfied, actual = rr.Actual, expected = rr.Expected, message = rr.Message }).ToArray(),
    };
}
