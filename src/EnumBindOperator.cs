/*
 * Operators a filter node uses to bind its children's fragments.
 */
namespace Quaretix.InShop.BusinessLayer.DynSql
{
    public enum EnumBindOperator
    {
        AND = 0,
        OR = 1,
        NOT = 2
    }
}
