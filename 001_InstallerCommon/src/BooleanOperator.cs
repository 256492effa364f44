/// <summary>
/// Names the two ways to join conditions: And or Or.
/// </summary>
public enum BooleanOperator
{
    And,
    Or
}
