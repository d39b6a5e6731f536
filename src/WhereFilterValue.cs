using System.Collections.Generic;

namespace Quaretix.InShop.BusinessLayer.DynSql
{
    /// <summary>
    /// A leaf of the filter tree: a value searched in the constraint it is configured for
    /// </summary>
    public class WhereFilterValue : IFilter
    {
        public BusinessConfig.ConstraintDef ConstraintConfig { get; private set; }

        public object Value { get; private set; }

        /// <summary>
        /// The value names a parameter that the caller binds, such as @phrase
        /// </summary>
        public bool ValueAsParameter { get; set; }

        /// <summary>
        /// External id of the property whose values are searched
        /// </summary>
        public string ParamUID { get; set; }

        public WhereFilterValue(BusinessConfig.ConstraintDef constraintConfig, object value)
        {
            ConstraintConfig = constraintConfig;
            Value = value;
        }

        /// <summary>
        /// The available constraint named like this filter's constraint, ignoring case; null when none is
        /// </summary>
        public BusinessConfig.AvailableWhereConstraint GetAvailConstraint(List<BusinessConfig.AvailableWhereConstraint> availConstrs)
        {
            foreach (BusinessConfig.AvailableWhereConstraint item in availConstrs)
            {
                if (((BusinessConfig.QueryConstraint)item).Constraint.ToLower() == ConstraintConfig.Name.ToLower()) return item;
            }
            return null;
        }

        /// <summary>
        /// Writes a value into SQL: a parameter name as given, anything else as a quoted literal
        /// </summary>
        public static string ToSqlValue(string value, string sqlType, bool asParameter)
        {
            if (asParameter) return value;
            return "'" + value.Replace("'", "''") + "'";
        }

        #region IFilter Members

        public string ToDynSql(List<BusinessConfig.AvailableWhereConstraint> availConstrs, bool useEncryption, int indexFrom, int indexTo)
        {
            BusinessConfig.QueryConstraint tableConstraint = (BusinessConfig.QueryConstraint)GetAvailConstraint(availConstrs);
            return "CONTAINS ((" + tableConstraint.GetFullTextExpression() + ")," + ToSqlValue(Value.ToString(), "varchar", ValueAsParameter) + ")";
        }

        public string ToText()
        {
            return ConstraintConfig.Name + " CONTAINS " + Value;
        }

        #endregion
    }
}
