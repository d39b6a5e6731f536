using System.Collections.Generic;

namespace Quaretix.InShop.BusinessLayer.DynSql
{
    /// <summary>
    /// A node of the filter tree
    /// </summary>
    public interface IFilter
    {
        string ToDynSql(List<BusinessConfig.AvailableWhereConstraint> availConstrs, bool useEncryption, int indexFrom, int indexTo);

        string ToText();
    }
}
