using System.Collections.Generic;

namespace Quaretix.InShop.BusinessLayer.DynSql
{
    /// <summary>
    /// A node of the filter tree that binds its children by AND, OR or NOT
    /// </summary>
    public class FilterBindOperator : IFilter
    {
        public FilterBindOperator Parent { get; private set; }

        public EnumBindOperator EnumOperator { get; set; } = EnumBindOperator.AND;

        public List<IFilter> ChildItems { get; private set; } = new List<IFilter>();

        /// <summary>
        /// Specifies fulltext search of variants
        /// </summary>
        public virtual bool FullTextSearchInGroup { get; set; } = true;

        public FilterBindOperator(FilterBindOperator Parent)
        {
            this.Parent = Parent;
            if (Parent != null) Parent.ChildItems.Add(this);
        }

        /// <summary>
        /// Creates a node of full-text filters under this node. Its filters are ORed.
        /// </summary>
        public FilterContainsBindOperator AddContainsOperator()
        {
            FilterContainsBindOperator containsOperator = new FilterContainsBindOperator(this);
            containsOperator.EnumOperator = EnumBindOperator.OR;
            return containsOperator;
        }

        /// <summary>
        /// The topmost ancestor of this node; null when this node has no parent
        /// </summary>
        public FilterBindOperator FindRoot()
        {
            FilterBindOperator root = Parent;
            while (root != null && root.Parent != null) root = root.Parent;
            return root;
        }

        public virtual string ToDynSql(List<BusinessConfig.AvailableWhereConstraint> availConstrs, bool useEncryption)
        {
            return this.ToDynSql(availConstrs, useEncryption, true);
        }

        public virtual string ToDynSql(List<BusinessConfig.AvailableWhereConstraint> availConstrs, bool useEncryption, bool withFullText)
        {
            return childItemsToDynSql(availConstrs, useEncryption, withFullText, 0, ChildItems.Count - 1);
        }

        /// <summary>
        /// Joins the ranked full-text joins of the child operators. Each child gets the next free
        /// result index, so that the joins keep their own aliases.
        /// </summary>
        public virtual string ToDynSqlJoin(List<BusinessConfig.AvailableWhereConstraint> availConstrs, bool useEncryption, bool rankNeeded, bool defLangNeeded, int resIndex, FulltextOptions options, string searchPhrase)
        {
            List<string> joins = new List<string>();
            foreach (IFilter f in ChildItems)
            {
                if (f is FilterBindOperator)
                {
                    string join = (f as FilterBindOperator).ToDynSqlJoin(availConstrs, useEncryption, rankNeeded, defLangNeeded, resIndex + joins.Count, options, searchPhrase);
                    if (!string.IsNullOrEmpty(join)) joins.Add(join);
                }
            }
            return string.Join("\n", joins);
        }

        /// <summary>
        /// Contains filters of the child operators
        /// </summary>
        internal virtual List<WhereFilterValue> getAllContainsFilters()
        {
            List<WhereFilterValue> result = new List<WhereFilterValue>();
            foreach (IFilter f in ChildItems)
            {
                if (f is FilterBindOperator) result.AddRange((f as FilterBindOperator).getAllContainsFilters());
            }
            return result;
        }

        /// <summary>
        /// Fragments of the children from indexFrom to indexTo, both included, bound by this node's operator
        /// </summary>
        private string childItemsToDynSql(List<BusinessConfig.AvailableWhereConstraint> availConstrs, bool useEncryption, bool withFullText, int indexFrom, int indexTo)
        {
            List<string> fragments = new List<string>();
            for (int i = indexFrom; i <= indexTo; i++)
            {
                IFilter f = ChildItems[i];
                if (f is FilterBindOperator) fragments.Add((f as FilterBindOperator).ToDynSql(availConstrs, useEncryption, withFullText));
                else fragments.Add(f.ToDynSql(availConstrs, useEncryption, 0, 0));
            }
            return bindFragments(fragments);
        }

        private string bindFragments(List<string> fragments)
        {
            fragments.RemoveAll(string.IsNullOrEmpty);
            if (fragments.Count == 0) return string.Empty;

            if (EnumOperator == EnumBindOperator.NOT) return "NOT (" + string.Join(" AND ", fragments) + ")";
            string op = EnumOperator == EnumBindOperator.OR ? " OR " : " AND ";
            return "(" + string.Join(op, fragments) + ")";
        }

        #region IFilter Members

        public virtual string ToDynSql(List<BusinessConfig.AvailableWhereConstraint> availConstrs, bool useEncryption, int indexFrom, int indexTo)
        {
            return childItemsToDynSql(availConstrs, useEncryption, true, indexFrom, indexTo);
        }

        public virtual string ToText()
        {
            List<string> fragments = new List<string>();
            foreach (IFilter f in ChildItems) fragments.Add(f.ToText());
            return bindFragments(fragments);
        }

        #endregion
    }
}
