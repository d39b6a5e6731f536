namespace Quaretix.InShop.BusinessLayer.BusinessConfig
{
    /// <summary>
    /// Configuration of a filter's constraint
    /// </summary>
    public class ConstraintDef
    {
        public string Name { get; set; }

        /// <summary>
        /// The constraint searches language texts
        /// </summary>
        public bool LangText { get; set; }

        public bool IsLangTextConstraint()
        {
            return LangText;
        }
    }
}
