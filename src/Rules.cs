/*
 * A rule pairs an id and description with an IntentCriterion check, and rulesets group rules.
 */
namespace CadCore;

public sealed record Rule(string Id, string Desc, IntentCriterion Check);

public sealed record Ruleset(string Id, string Name, IReadOnlyList<Rule> Rules);
