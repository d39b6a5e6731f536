using System;

namespace Quaretix.InShop.BusinessLayer.DynSql
{
    /// <summary>
    /// Options of the full-text search
    /// </summary>
    public class FulltextOptions
    {
        /// <summary>
        /// Product texts are searched in the dedicated table ProductLangTextSearch
        /// </summary>
        public bool UseProductLangTextSearch { get; set; }

        /// <summary>
        /// Texts changed after this time are also searched in ProductBaseLangAttrs
        /// </summary>
        public DateTime ProductLangTextSearchTime { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Several product text fields are searched through one combined full-text column
        /// </summary>
        public bool UseCommonFulltextField { get; set; }

        public FulltextRankSetting RankSetting { get; set; } = new FulltextRankSetting();
    }
}
