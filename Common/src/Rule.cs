/// <summary>
/// Holds enums for a rule's action and its direction, with In starting at one.
/// </summary>
internal class Rule
{
    public enum Actions
    {
        Block,
        Allow,
        Maximum
    }

    public enum RuleDirection
    {
        In = 1,
        Out,
        Max
    }

}
