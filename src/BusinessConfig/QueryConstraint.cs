namespace Quaretix.InShop.BusinessLayer.BusinessConfig
{
    /// <summary>
    /// A constraint of a query, with the full-text expression it is searched by
    /// </summary>
    public class QueryConstraint : AvailableWhereConstraint
    {
        public string Constraint { get; set; }

        /// <summary>
        /// "Table.Field" or "Field"
        /// </summary>
        public string FullTextExpression { get; set; }

        /// <summary>
        /// Alias of the table that holds the default-language texts
        /// </summary>
        public string DefLangTable { get; set; }

        public string DefLangCondition { get; set; }

        public string GetFullTextExpression()
        {
            return FullTextExpression;
        }

        public string GetDefLangTable()
        {
            return DefLangTable;
        }
    }
}
