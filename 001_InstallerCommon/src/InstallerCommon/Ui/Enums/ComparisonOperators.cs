/*
 * Names the six relational operators for comparing two values.
 */
namespace InstallerCommon.Ui.Enums
{
    public enum ComparisonOperators
    {
        Equal,
        NotEqual,
        LessThan,
        LessThanOrEqual,
        GreaterThan,
        GreaterThanOrEqual
    }
}
