/*
 * Two option enumerations: relation link kinds, and whether a relation's target is a column or an
 * option.
 */
namespace Gimped.Settings
{
    public enum LinkType {
        Constraint,
        Join
    };

    public enum WithType {
        Column,
        Option
    };
}
