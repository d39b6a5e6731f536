namespace Quaretix.InShop.BusinessLayer.DynSql
{
    /// <summary>
    /// How the results of the full-text search are ranked
    /// </summary>
    public class FulltextRankSetting
    {
        public bool FlatRankForName { get; set; }

        public bool ForceInStore { get; set; }

        public bool PreferInStore { get; set; }

        public bool PreferTip { get; set; }

        public bool PreferNew { get; set; }

        public bool PreferNewStrongly { get; set; }

        public bool SuppressSoldOut { get; set; }

        public bool SuppressCustomSign1 { get; set; }

        public bool SuppressCustomSign1Strongly { get; set; }

        /// <summary>
        /// SQL expression that is 1 for products flagged by the first custom sign
        /// </summary>
        public string CustomSign1SqlExpression { get; set; }
    }
}
