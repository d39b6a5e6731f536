/*
 * Turns a group of OR-ed contains filters into SQL Server full-text SQL, either as a WHERE
 * predicate (ToDynSql) or as an INNER JOIN to a derived table of product base ids and ranks
 * (ToDynSqlJoin). Both paths start from getAllContainsFilters, which flattens this node's
 * WhereFilterValue children and nested operators, then group the filters' full-text expressions
 * per table before emitting CONTAINS or CONTAINSTABLE calls in Language and, unless that is
 * English, again in English. The join path also sends prefixed values to LIKE searches on
 * parameters, catalogue numbers, EANs and product numbers, adds variant searches through
 * CoupledProduct, and builds rank expressions with the rank helpers. Whether variants are searched
 * is read once from the root operator and cached in a static field shared by every instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Quaretix.InShop.BusinessLayer.DynSql
{
    /// <summary>
    /// Node of the filter tree whose children, read through ChildItems, are WhereFilterValue leaves
    /// and nested FilterBindOperator nodes. Both SQL builders return an empty string when there are
    /// no children.
    /// </summary>
    public class FilterContainsBindOperator : FilterBindOperator, IFilter
    {
        /// <summary>
        /// Match modes for LIKE searches on product parameters, picked in ToDynSqlJoin from the
        /// value's prefix: "_x_" gives EXACTMATCH, "_x" STARTSWITH and "*x" CONTAINS. The emitted
        /// LIKE pattern itself is built from the value, with each '*' turned into '%'.
        /// </summary>
        private enum EnumLikeSearchMode
        {
            /// <summary>
            /// presne ANO
            /// </summary>
            EXACTMATCH = 0,
            /// <summary>
            /// začíná
            /// </summary>
            STARTSWITH = 1,
            /// <summary>
            /// obsahuje
            /// </summary>
            CONTAINS = 2
        }

        /// <summary>
        /// Reprezentuje data neutuální podmínky klauzule LIKE pro vyhledávání
        /// </summary>
        private class LikeSearchParameter
        {
            /// <summary>
            /// UID parametru
            /// </summary>
            public string ParamUID { get; private set; }
            /// <summary>
            /// Search text with its marker characters removed: "_abc_" is stored as "abc" and
            /// "_abc*" as "abc*". A leading '*' is kept, so it later becomes a leading '%' in the
            /// pattern.
            /// </summary>
            public string Value { get; private set; }

            /// <summary>
            /// The STARTSWITH default is always replaced by the constructor's argument.
            /// </summary>
            public EnumLikeSearchMode SearchMode { get; private set; } = EnumLikeSearchMode.STARTSWITH;

            /// <summary>
            /// True only for the productparamascode constraint; then both the search value and the
            /// stored strValue lose their separator characters before the LIKE comparison.
            /// </summary>
            public bool RemoveSeparators { get; private set; } = false;


            public LikeSearchParameter(string paramUID, string value, EnumLikeSearchMode searchMode, bool removeSeparators)
            {
                ParamUID = paramUID;
                Value = value;
                SearchMode = searchMode;
                RemoveSeparators = removeSeparators;
            }
        }

        /// <summary>
        /// Cached result of getFullTextSearchInGroupSetting. Being static, it is filled by the
        /// first instance that reads FullTextSearchInGroup and then reused by every later instance
        /// for the life of the process, whichever tree they belong to.
        /// </summary>
        private static bool? _fullTextSearchInGroup = null;

        /// <summary>
        /// Text placed verbatim after LANGUAGE in each CONTAINS or CONTAINSTABLE call, so it must
        /// be a complete SQL literal with its quotes, as in the default "'Czech'". It is also
        /// compared, upper-cased, with ENGLISH to decide whether an extra English-language pass is
        /// emitted; the default passes that check.
        /// </summary>
        public string Language
        {
            get { return _Language; }
            set { _Language = value; }
        }
        private string _Language = "'Czech'";

        #region Public Methods

        /// <summary>
        /// Links the new node under Parent. The NOT checks in ToDynSqlJoin, and in ToDynSql when
        /// full text is left out, read Parent and Parent.Parent, so Parent must be set when those
        /// run.
        /// </summary>
        internal FilterContainsBindOperator(FilterBindOperator Parent) : base(Parent) { }

        /// <summary>
        /// Predicate form with full text kept: every contains filter is written into the CONTAINS
        /// expression.
        /// </summary>
        public override string ToDynSql(List<BusinessConfig.AvailableWhereConstraint> availConstrs, bool useEncryption)
        {
            return this.ToDynSql(availConstrs, useEncryption, true);
        }

        /// <summary>
        /// Builds a parenthesised predicate of OR-ed CONTAINS calls, one per table, plus
        /// default-language variants and, unless Language is English, the same set again in
        /// English. Example for two filters that are not language-text constraints, on
        /// ProductBaseLangAttrs.strName and ProductBaseLangAttrs.strDescription, with the default
        /// Language: "(CONTAINS
        /// ((ProductBaseLangAttrs.strName,ProductBaseLangAttrs.strDescription),v, LANGUAGE 'Czech')
        /// OR CONTAINS ((same list),v, LANGUAGE 'English'))", where v is the rendered search value.
        /// </summary>
        public override string ToDynSql(List<BusinessConfig.AvailableWhereConstraint> availConstrs, bool useEncryption, bool withFullText)
        {
            List<WhereFilterValue> filterList = null;

            // When full text is to be left out and no NOT sits on the parent or grandparent,
            // filterList collects the same filter objects that orFilters will hold. The loop below
            // then skips every one of them and the method returns an empty string. ToDynSqlJoin
            // returns empty under exactly the opposite NOT condition, so with withFullText false
            // only one of the two builders emits these filters.
            if (!withFullText)
            {
                if (Parent.EnumOperator != EnumBindOperator.NOT && (Parent.Parent == null || Parent.Parent.EnumOperator != EnumBindOperator.NOT))
                {
                    filterList = getAllContainsFilters();
                }
            }

            StringBuilder result = new StringBuilder();

            if (ChildItems.Count > 0)
            {
                // fullTextTabs maps a table name, empty for unqualified fields, to a comma list of
                // full expressions. fullTextTabValues maps each default-language table to its
                // qualified fields, and tableLangConditions keeps the first default-language
                // condition seen for each such table.
                Hashtable fullTextTabs = new Hashtable();
                Hashtable fullTextTabValues = new Hashtable();
                Dictionary<string, string> tableLangConditions = new Dictionary<string, string>();

                string fullTextExpression;
                string[] tabSplit;

                string tabName;
                string tabValue;
                string fieldName;

                char[] chrDelimiter = { '.' };

                string defLangCondition = string.Empty;
                List<WhereFilterValue> orFilters = getAllContainsFilters();
                string firstValue = string.Empty;
                bool valueAsParameter = false;

                if (orFilters.Count > 0)
                {
                    // Seeded from the first filter, but firstValue is overwritten for every filter
                    // kept below, so the value actually searched is the last kept filter's value.
                    // valueAsParameter stays as the first filter's.
                    firstValue = orFilters[0].Value.ToString();
                    valueAsParameter = orFilters[0].ValueAsParameter;

                    //rozdělení na jednotlivé tabulky a kombinaci podle nich
                    foreach (WhereFilterValue filterValue in orFilters)
                    {
                        // Null entries and entries present in filterList are skipped; every kept
                        // entry adds its field to the per-table lists.
                        bool addToPhrase = filterValue != null;
                        if (addToPhrase)
                        {
                            if (filterList != null)
                            {
                                if (filterList.Contains(filterValue))
                                    addToPhrase = false;
                            }
                        }
                        if (addToPhrase)
                        {
                            firstValue = filterValue.Value.ToString();

                            // The constraint matching this filter supplies the full-text column
                            // expression and, for language-text constraints, the default-language
                            // table and condition.
                            BusinessConfig.QueryConstraint tableConstraint = (BusinessConfig.QueryConstraint)filterValue.GetAvailConstraint(availConstrs);

                            fullTextExpression = tableConstraint.GetFullTextExpression();

                            //zjistit definici k nalezeni jazyka
                            tabValue = string.Empty;
                            // Only language-text constraints feed the default-language part; for
                            // the others tabValue stays empty and the block at the end of the loop
                            // adds nothing.
                            if (filterValue.ConstraintConfig.IsLangTextConstraint())
                            {
                                tabValue = tableConstraint.GetDefLangTable();
                                //ta je stejna pro vsechny a zde se vladne v jednom where, takze jen preposiluju.
                                defLangCondition = tableConstraint.DefLangCondition;
                                if (!string.IsNullOrEmpty(defLangCondition) && !string.IsNullOrEmpty(tabValue))
                                {
                                    // The first condition recorded for a table is kept; later
                                    // filters on the same table do not replace it.
                                    if (!tableLangConditions.ContainsKey(tabValue)) tableLangConditions.Add(tabValue, defLangCondition);
                                }
                            }

                            // A qualified expression such as "ProductBaseLangAttrs.strName" splits
                            // into table and field, while an unqualified one is grouped under the
                            // empty-string key. The whole expression, not only the field, is
                            // appended to that table's list.
                            tabSplit = fullTextExpression.Split(chrDelimiter, StringSplitOptions.RemoveEmptyEntries);

                            if (tabSplit.Length > 1)
                            {
                                tabName = tabSplit[0].Trim();
                                fieldName = tabSplit[1].Trim();

                                if (!fullTextTabs.Contains(tabName))
                                {
                                    fullTextTabs.Add(tabName, fullTextExpression);
                                }
                                else
                                {
                                    fullTextTabs[tabName] = fullTextTabs[tabName] + "," + fullTextExpression;
                                }
                            }
                            else
                            {
                                tabName = string.Empty;
                                fieldName = tabSplit[0].Trim();

                                if (!fullTextTabs.Contains(tabName))
                                {
                                    fullTextTabs.Add(tabName, fullTextExpression);
                                }
                                else
                                {
                                    fullTextTabs[tabName] = fullTextTabs[tabName] + "," + fullTextExpression;
                                }
                            }

                            if (!string.IsNullOrEmpty(tabValue))
                            {
                                // Rebuilds the field against the default-language table: a table
                                // "T" and field "strName" give "T.strName", appended to that
                                // table's list.
                                string defLangField = tabValue + '.' + fieldName;
                                if (!fullTextTabValues.ContainsKey(tabValue)) fullTextTabValues.Add(tabValue, defLangField);
                                else fullTextTabValues[tabValue] = fullTextTabValues[tabValue] + "," + defLangField;

                            }
                        }
                    }


                    // Each table becomes one CONTAINS call, and the first one opens the outer
                    // parenthesis closed at the end. Hashtable enumeration does not follow
                    // insertion order, so the order of the OR terms may differ from the order of
                    // the filters without changing their meaning.
                    foreach (object key in fullTextTabs.Keys)
                    {
                        if (result.Length == 0) result.Append("(CONTAINS (");
                        else result.Append(" OR CONTAINS (");
                        result.Append(string.Concat("(", fullTextTabs[key], "),"));
                        // Every table is searched with the same value, rendered from firstValue
                        // and valueAsParameter.
                        result.Append(WhereFilterValue.ToSqlValue(firstValue, "varchar", valueAsParameter));

                        result.Append(", LANGUAGE " + Language + ")");
                    }

                    //hodnoty muzou byt nekdy brany pro defaultni jazyk pokud nejsou texty v tomhle exportu.
                    //proto je to ofiltrovavano i na tabulkach s value
                    foreach (object key in fullTextTabValues.Keys)
                    {
                        // Each default-language table adds "OR (condition AND CONTAINS(...))", so
                        // a match in default-language text counts only where that table's recorded
                        // condition holds. Tables without a recorded condition fall back to a
                        // fixed condition on ProductBaseLangAttrs.
                        string tableName = key as string;
                        if (tableLangConditions.ContainsKey(tableName)) defLangCondition = tableLangConditions[tableName];
                        else defLangCondition = "ProductBaseLangAttrs.intIDProductBase is null"; // kdyz se nenajde dafaultni podminka, tak davam tuhle 
                        result.Append(" OR (");
                        result.Append(defLangCondition);
                        result.Append(" AND CONTAINS (");
                        result.Append(string.Concat("(", fullTextTabValues[key], "),"));
                        result.Append(WhereFilterValue.ToSqlValue(firstValue, "varchar", valueAsParameter));
                        result.Append(", LANGUAGE " + Language + ")");

                        result.Append(")");
                    }


                    //pro jistotu se prida i defaultni jazyk
                    //nebude to delat v pripade kdy je vychozi Anglictina
                    if (Language.ToUpper() != "ENGLISH")
                    {
                        //hledam stejny text v texovych polich
                        foreach (object key in fullTextTabs.Keys)
                        {
                            // The same tables are searched again with LANGUAGE 'English' and the
                            // same value.
                            if (result.Length == 0) result.Append("(CONTAINS (");
                            else result.Append(" OR CONTAINS (");
                            result.Append(string.Concat("(", fullTextTabs[key], "),"));
                            result.Append(WhereFilterValue.ToSqlValue(firstValue, "varchar", valueAsParameter));
                            result.Append(", LANGUAGE 'English')");
                        }

                        // Default-language fields also get the English pass, each again limited by
                        // its table's condition.
                        foreach (object key in fullTextTabValues.Keys)
                        {
                            string tableName = key as string;
                            if (tableLangConditions.ContainsKey(tableName)) defLangCondition = tableLangConditions[tableName];
                            else defLangCondition = "ProductBaseLangAttrs.intIDProductBase is null"; // kdyz se nenajde dafaultni podminka, tak davam tuhle 
                            result.Append(" OR (");
                            result.Append(defLangCondition);

                            result.Append(" AND CONTAINS (");
                            result.Append(string.Concat("(", fullTextTabValues[key], "),"));
                            result.Append(WhereFilterValue.ToSqlValue(firstValue, "varchar", valueAsParameter));
                            result.Append(", LANGUAGE 'English')");

                            result.Append(")");
                        }
                    }

                    

                    // Closes the parenthesis opened by the first CONTAINS; when nothing was
                    // written the result stays empty instead of becoming a lone ")".
                    if (result.Length > 0) result.Append(")");
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Specifies fulltext search of variants
        /// </summary>
        public override bool FullTextSearchInGroup
        {
            get
            {
                // The first read fills the static cache from the root operator; every later read
                // on any instance returns that cached value without walking the tree again.
                if (_fullTextSearchInGroup.HasValue) return _fullTextSearchInGroup.Value;
                else
                {
                    _fullTextSearchInGroup = getFullTextSearchInGroupSetting();
                    return _fullTextSearchInGroup.Value;
                }
            }
        }

        /// <summary>
        /// Načte konfigurační hodnotu pro specifikací full text search variant
        /// </summary>
        private bool getFullTextSearchInGroupSetting()
        {
            // Defers to the root of the tree; when no root is found, variant searching defaults to
            // on.
            FilterBindOperator filter = FindRoot();
            if (filter != null) return filter.FullTextSearchInGroup;
            return true;
        }
        

        /// <summary>
        /// Fulltextové filtry pro dané větvy or
        /// </summary>
        /// <returns></returns>
        internal override List<WhereFilterValue> getAllContainsFilters()
        {
            // Collects filters depth-first in child order: direct WhereFilterValue children in
            // place, and the list returned by each nested operator at that child's position.
            // Example: children [A, nested operator holding B and C, D] give [A, B, C, D] when the
            // nested node is of this kind. Children of other types add nothing.
            List<WhereFilterValue> result = new List<WhereFilterValue>();
            foreach (IFilter f in ChildItems)
            {
                if (f is WhereFilterValue)
                {
                    result.Add(f as WhereFilterValue);
                }

                if (f is FilterBindOperator)
                {
                    List<WhereFilterValue> containsFilters = (f as FilterBindOperator).getAllContainsFilters();
                    if (containsFilters.Count > 0) result.AddRange(containsFilters);
                }
            }
            return result;
        }

        /// <summary>
        /// Metoda odstraní zadané oddělovače
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        private string RemoveCodeSeparators(string code)
        {
            // Each separator becomes a space and then every space is dropped, so "AB-12/3 (X)"
            // becomes "AB123X". '*' is not in the list, so wildcards survive and later become '%'.
            // The nested SQL Replace in ToDynSqlJoin strips the same characters plus '*' from the
            // stored value, so both sides compare without separators.
            char[] separators = { '/', ',', '-', '.', '#', '(', ')', ':', '+' };

            string result = code;
            foreach (char c in separators) result = result.Replace(c, ' ');
            result = result.Replace(" ", "");

            return result;
        }


        /// <summary>
        /// 
        /// </summary>
        /// <param name="availConstrs"></param>
        /// <param name="useEncryption"></param>
        /// <param name="rankNeeded"></param>
        /// <param name="defLangNeeded"></param>
        /// <param name="resIndex"></param>
        /// <param name="options">Volby pra fulltextové vyhledávání</param>
        /// <param name="searchPhrase">Celý výraz hledané fráze</param>
        /// <returns> </returns>
        public override string ToDynSqlJoin(List<BusinessConfig.AvailableWhereConstraint> availConstrs, bool useEncryption, bool rankNeeded, bool defLangNeeded, int resIndex, FulltextOptions options, string searchPhrase)
        {
            // Filters under a NOT on the parent or grandparent get no join; ToDynSql still emits
            // them in that case. Otherwise the result has the form "-- fulltext join INNER JOIN (
            // ... ) as FTResult<n> ON FTResult<n>.intIDProductBase =
            // ProductBase.intIDProductBase", a derived table of product base ids with a Rank, or
            // is empty when there are no children or nothing to search.
            if (Parent.EnumOperator == EnumBindOperator.NOT || (Parent.Parent != null && Parent.Parent.EnumOperator == EnumBindOperator.NOT)) return string.Empty;

            // A null options object behaves as a default FulltextOptions.
            if (options == null) options = new FulltextOptions();

            StringBuilder result = new StringBuilder();

            string joinAlias = string.Empty;
            // Suffixes the derived-table alias so several joins can sit in one query: resIndex 0
            // gives FTResult, 2 gives FTResult2.
            if (resIndex > 0) joinAlias = resIndex.ToString();

            if (ChildItems.Count > 0)
            {
                // Set when any filter targets a catalogue-number, EAN or product-number field;
                // together with the exact field-list checks near the end they switch on the
                // variant searches for those codes.
                bool allCatalogueNos = false;
                bool allEANs = false;
                bool allProductNos = false;
                Hashtable fullTextTabs = new Hashtable();
                Hashtable fullTextTabValues = new Hashtable();
                Dictionary<string, string> tableLangConditions = new Dictionary<string, string>();
                Dictionary<string, string> tableSearchValues = new Dictionary<string, string>();
                // proParamFts lists ParamUIDs of parameter filters searched by full text, and
                // likeSearchParams holds those routed to LIKE by a '_' or '*' prefix. LIKE entries
                // skip the per-table lists, while full-text parameter entries still add their
                // table.
                List<string> proParamFts = new List<string>();
                List<LikeSearchParameter> likeSearchParams = new List<LikeSearchParameter>();

                string fullTextExpression;
                string[] tabSplit;

                string tabName;
                string tabValue;
                string fieldName;

                char[] chrDelimiter = { '.' };

                string defLangCondition = string.Empty;
                List<WhereFilterValue> orFilters = getAllContainsFilters();
                string firstValue = string.Empty;
                bool valueAsParameter = false;

                string langTextSearchQueryField = "intIDRow";

                // With the ProductLangTextSearch table, rows are joined by intIDLangTextSearch
                // instead of intIDRow, and the separate default-language SELECT is dropped.
                if (options.UseProductLangTextSearch == true)
                {
                    langTextSearchQueryField = "intIDLangTextSearch";
                    defLangNeeded = false; // to by meo nadbytecne unasobovat tabulku v query
                }

                //rozdělení na jednotlivé tabulky a kombinaci podle nich
                foreach (WhereFilterValue filterValue in orFilters)
                {
                    // Unlike ToDynSql, every filter is used and firstValue is reassigned for each
                    // one. The value fixed for each table is kept in tableSearchValues; firstValue
                    // ends as the last filter's value and serves only as a fallback.
                    // valueAsParameter likewise ends as the last filter's setting.
                    firstValue = filterValue.Value.ToString();
                    valueAsParameter = filterValue.ValueAsParameter;

                    BusinessConfig.QueryConstraint tableConstraint = (BusinessConfig.QueryConstraint)filterValue.GetAvailConstraint(availConstrs);

                    fullTextExpression = tableConstraint.GetFullTextExpression();

                    //zjistit definici k nalezeni jazyka
                    tabValue = string.Empty;
                    if (filterValue.ConstraintConfig.IsLangTextConstraint())
                    {
                        tabValue = tableConstraint.GetDefLangTable();
                        //ta je stejna pro vsechny a zde se vladne v jednom where, takze jen preposiluju.
                        defLangCondition = tableConstraint.DefLangCondition;
                        if (!string.IsNullOrEmpty(defLangCondition) && !string.IsNullOrEmpty(tabValue))
                        {
                            if (!tableLangConditions.ContainsKey(tabValue)) tableLangConditions.Add(tabValue, defLangCondition);
                        }
                    }

                    // The split follows ToDynSql, but here the lists hold bare field names,
                    // because each CONTAINSTABLE call below names its table separately.
                    tabSplit = fullTextExpression.Split(chrDelimiter, StringSplitOptions.RemoveEmptyEntries);

                    if (tabSplit.Length > 1)
                    {
                        tabName = tabSplit[0].Trim();
                        fieldName = tabSplit[1].Trim();

                        // pokud to je search, hledá se právě v ProductLangTextSearch - přesměruj!
                        if(options.UseProductLangTextSearch == true)
                        {
                            // Both the plain and the bracketed name of ProductBaseLangAttrs are
                            // redirected; other tables keep their name.
                            if (tabName.ToLower() == "productbaselangattrs" || tabName.ToLower() == "[productbaselangattrs]") tabName = "ProductLangTextSearch";
                        }

                        string tableName = tabName;
                        fieldName = tabSplit[1].Trim();

                        string fieldNameToLower = fieldName.ToLower();

                        // increaseFieldRank starts true when no ranking is needed; then no "$$"
                        // key is built, tableName equals tabName, and the duplicate entry further
                        // down is skipped. With ranking, only strName and strKeywords turn it on.
                        bool increaseFieldRank = !rankNeeded;

                        //hledání podle katalogového čísla varianty výrobku
                        if (fieldNameToLower == "strcataloguenumber" || fieldNameToLower == "[strcataloguenumber]")
                        {
                            // With ranking, the table key carries field and multiplier as
                            // "Table$$Field$$N", and the fullTextTabs loop later splits it back.
                            // Example: "ProductBase$$strCatalogueNumber$$5" searches ProductBase
                            // and multiplies the rank by 5.
                            if (rankNeeded) tableName = tabName + "$$" + fieldName + "$$5";
                            allCatalogueNos = true;
                        }

                        //pokud je to EAN 
                        if (fieldNameToLower == "strean" || fieldNameToLower == "[strean]")
                        {
                            if (rankNeeded) tableName = tabName + "$$" + fieldName + "$$4";
                            allEANs = true;
                        }
                        //pokud je to PN
                        if (fieldNameToLower == "strproductno" || fieldNameToLower == "[strproductno]")
                        {
                            if (rankNeeded) tableName = tabName + "$$" + fieldName + "$$4";
                            allProductNos = true;
                        }

                        //pokud to je name tak pocitam s vyssim ohodnocenim
                        if ((fieldNameToLower == "strname" || fieldNameToLower == "[strname]") && rankNeeded)
                        {
                            tableName = tabName + "$$" + fieldName + "$$3";
                            increaseFieldRank = true;
                        }

                        //pokud je to Keywords, tak to znaci,ze se hleda klicove slovo, pak chci tato vyssi ohodnotit vic nez prostrdescription
                        if ((fieldNameToLower == "strkeywords" || fieldNameToLower == "[strkeywords]") && rankNeeded)
                        {
                            tableName = tabName + "$$" + fieldName + "$$2";
                            increaseFieldRank = true;
                        }

                        // Parameter values pick their search by prefix: "_x_" an exact LIKE, "_x"
                        // a LIKE on the rest of the value, "*x" a LIKE with a leading '%',
                        // anything else full text. Values routed to LIKE leave the loop here and
                        // add no table entry.
                        if (tabName.ToLower() == "propertytextvaluelangattrs")
                        {
                            if (firstValue.Length > 1 && firstValue.StartsWith("_") && firstValue.EndsWith("_"))
                            {
                                // This strips the first and last characters. A value of "_" alone
                                // is taken as a prefix search below.
                                firstValue = firstValue.Substring(1, firstValue.Length - 2);
                                likeSearchParams.Add(new LikeSearchParameter(filterValue.ParamUID, firstValue, EnumLikeSearchMode.EXACTMATCH, false));
                                continue;
                            }
                            else if (firstValue.StartsWith("_"))
                            {
                                firstValue = firstValue.Substring(1);
                                likeSearchParams.Add(new LikeSearchParameter(filterValue.ParamUID, firstValue, EnumLikeSearchMode.STARTSWITH, false));
                                continue;
                            }
                            else if (firstValue.StartsWith("*"))
                            {
                                likeSearchParams.Add(new LikeSearchParameter(filterValue.ParamUID, firstValue, EnumLikeSearchMode.CONTAINS, false));
                                continue;
                            }
                            else
                            {
                                // Full-text parameter filters fall through, so their table is
                                // added like any other; the ParamUID list later yields one SELECT
                                // per parameter.
                                proParamFts.Add(filterValue.ParamUID);
                            }
                        }

                        // Code-like parameters use the same prefixes but compare without
                        // separators. Values without a prefix fall through to the ordinary table
                        // handling and are not added to proParamFts here.
                        if (filterValue.ConstraintConfig.Name.ToLower() == "productparamascode")
                        {
                            if (firstValue.Length > 1 && firstValue.StartsWith("_") && firstValue.EndsWith("_"))
                            {
                                firstValue = firstValue.Substring(1, firstValue.Length - 2);
                                likeSearchParams.Add(new LikeSearchParameter(filterValue.ParamUID, firstValue, EnumLikeSearchMode.EXACTMATCH, true));
                                continue;
                            }
                            else if (firstValue.StartsWith("_"))
                            {
                                firstValue = firstValue.Substring(1);
                                likeSearchParams.Add(new LikeSearchParameter(filterValue.ParamUID, firstValue, EnumLikeSearchMode.STARTSWITH, true));
                                continue;
                            }
                            else if (firstValue.StartsWith("*"))
                            {
                                likeSearchParams.Add(new LikeSearchParameter(filterValue.ParamUID, firstValue, EnumLikeSearchMode.CONTAINS, true));
                                continue;
                            }
                        }
                        
                        // The first filter that creates a table key also fixes that table's search
                        // value in tableSearchValues. Later filters on the same table only add fields
                        // and are searched with that first value.
                        if (!fullTextTabs.Contains(tableName))
                        {
                            fullTextTabs.Add(tableName, fieldName);
                            tableSearchValues.Add(tableName, firstValue);
                        }
                        else if (fullTextTabs[tableName].ToString() != fieldName)
                        {
                            fullTextTabs[tableName] = fullTextTabs[tableName] + "," + fieldName;
                        }

                        // With ranking, strName and strKeywords are also listed under the plain
                        // table key, so they are searched once with their "$$" multiplier and once
                        // with the unmultiplied rank.
                        if (tableName != tabName && increaseFieldRank)
                        {
                            if (!fullTextTabs.Contains(tabName))
                            {
                                fullTextTabs.Add(tabName, fieldName);
                                tableSearchValues.Add(tabName, firstValue);
                            }
                            else
                            {
                                fullTextTabs[tabName] = fullTextTabs[tabName] + "," + fieldName;
                            }
                        }
                    }
                    else
                    {
                        // Unqualified expressions are grouped under the empty-string table key.
                        tabName = string.Empty;
                        fieldName = tabSplit[0].Trim();

                        if (!fullTextTabs.Contains(tabName))
                        {
                            fullTextTabs.Add(tabName, fieldName);
                            tableSearchValues.Add(tabName, firstValue);

                        }
                        else
                        {
                            fullTextTabs[tabName] = fullTextTabs[tabName] + "," + fieldName;
                        }
                    }

                    if (!string.IsNullOrEmpty(tabValue))
                    {
                        string defLangField = tabValue + '.' + fieldName;
                        if (!fullTextTabValues.ContainsKey(tabValue)) fullTextTabValues.Add(tabValue, defLangField);
                        else fullTextTabValues[tabValue] = fullTextTabValues[tabValue] + "," + defLangField;

                    }
                }

                // Field lists whose variant search has already been emitted, keyed by the
                // lower-cased list.
                Dictionary<string, bool> variantSearchedFields = new Dictionary<string, bool>();

                if (fullTextTabs.Count > 0 || likeSearchParams.Count > 0)
                {
                    // Nothing is emitted unless there is at least one table or LIKE parameter;
                    // otherwise the builder stays empty and an empty string is returned.
                    result.Append("-- fulltext join \n INNER JOIN (");

                    // op joins the SELECTs. It is fixed here from the initial count; later
                    // settings of UseUnion add the outer grouping but leave op as it is.
                    string op = "UNION \n";

                    // Several tables or LIKE parameters can yield the same product, so UNION ALL
                    // keeps every row and the outer MAX picks the best. With a single one, a plain
                    // UNION with no outer grouping is used. Branches below set UseUnion again
                    // whenever they add extra SELECTs.
                    bool UseUnion = fullTextTabs.Count + likeSearchParams.Count > 1;

                    // Placeholder replaced at the end: with UseUnion it becomes "Select
                    // intIDProductBase, Max(Rank) as Rank from (", closed by ") as T1 GROUP BY
                    // intIDProductBase", so each product keeps its best rank; otherwise it is
                    // removed.
                    result.Append("{SelectMaxRank}"); //puvodne bylo az za UNION 

                    string selectMaxRank = "Select intIDProductBase, Max(Rank) as Rank from ( \n";

                    if (UseUnion)
                    {
                        op = "UNION ALL \n";
                    }

                    // firstFT decides whether op must precede the next SELECT; the LIKE and
                    // full-text loops share it so the union chain has no gaps.
                    bool firstFT = true;

                    // hodnoty pro LIKE hledání v parametrech
                    foreach (LikeSearchParameter likeSearch in likeSearchParams)
                    {
                        if (!firstFT)
                        {
                            result.Append(op);
                        }
                        //hledání podle ParamUID pro vybrané parametry výrobků na NN interfaci
                        string paramUID = likeSearch.ParamUID.Replace("'", "''");

                        result.Append("  -- hledani v parametru operatorem LIKE \n");
                        result.Append(" Select Product.intIDProductBase, 1000 as Rank from Product \n");
                        result.Append("  INNER JOIN ProductBase ON ProductBase.intIDProductBase = Product.intIDProductBase \n");
                        result.Append("  INNER JOIN ProductPropertyRefinement ON ProductPropertyRefinement.intIDProduct = Product.intIDProduct \n");
                        result.Append("  INNER JOIN Property ON ProductPropertyRefinement.intIDProperty = Property.intIDProperty \n");
                        // The external id is compared as a quoted literal; its single quotes were
                        // doubled above so it cannot end the literal early.
                        result.Append($"  INNER JOIN ISObject As Property_ISObject ON Property.intIDISObject = Property_ISObject.intIDISObject and Property_ISObject.strExternalID='{paramUID}' \n");
                        result.Append("   LEFT JOIN ProductPropertyTextValueRefinement ON ProductPropertyTextValueRefinement.intIDProductPropertyRefinement = ProductPropertyRefinement.intIDProductPropertyRefinement \n ");
                        // The text value comes from the product's own refinement, else the
                        // refinement's default value, else the property's default, through the
                        // nested IsNull.
                        result.Append("  INNER JOIN PropertyTextValue ON PropertyTextValue.intIDPropertyTextValue = IsNull(ProductPropertyTextValueRefinement.intIDPropertyTextValue, IsNull(ProductPropertyRefinement.intIDDefaultPropertyTextValue, Property.intIDDefaultPropertyTextValue)) \n");
                        // Language ids are written as the {CURRENTLANGUAGEID} and
                        // {DEFAULTLANGUAGEID} tokens and are not filled in by this method.
                        result.Append("  INNER JOIN PropertyTextValueLangAttrs ON PropertyTextValueLangAttrs.intIDPropertyTextValue = PropertyTextValue.intIDPropertyTextValue and (PropertyTextValueLangAttrs.intIDLanguage={CURRENTLANGUAGEID} or PropertyTextValueLangAttrs.intIDLanguage={DEFAULTLANGUAGEID}) \n");

                        string likeValue = likeSearch.Value;

                        // kód musí být máz bez odělovačů pro RemoveSeparators
                        if (likeSearch.RemoveSeparators) likeValue = RemoveCodeSeparators(likeValue);

                        // '*' becomes '%', so wildcards come only from asterisks: "abc" matches
                        // exactly, "abc*" as a prefix, "*abc*" anywhere. With RemoveSeparators,
                        // "_AB-12*" becomes "AB12%" and is compared with strValue stripped of
                        // separators, '*' and spaces, so a stored "AB 12/3" is tested as "AB123".
                        string likeCode = WhereFilterValue.ToSqlValue(likeValue.Replace("*", "%"), "varchar", false);
                        if (likeSearch.RemoveSeparators)                        
                            result.Append(" WHERE Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(PropertyTextValueLangAttrs.strValue,'-',''),',',''),'.',''),'/',''),'*',''),':',''),' ',''),'#',''),'(',''),')',''),'+','') like " + likeCode + "\n");                        
                        else
                            result.Append(" WHERE PropertyTextValueLangAttrs.strValue like " + likeCode + "\n");

                        firstFT = false;
                    }

                    // One or more SELECTs per table key, in Hashtable key order.
                    foreach (object key in fullTextTabs.Keys)
                    {
                        if (!firstFT)
                        {
                            result.Append(op);
                        }
                        firstFT = false;
                        tabName = key.ToString();
                        // Each table searches with the value stored when its key was created; the
                        // last filter's value is used only if none was stored.
                        string firstFTValue = firstValue;

                        if (tableSearchValues.ContainsKey(tabName))
                        {
                            firstFTValue = tableSearchValues[tabName];
                        }

                        bool rankByProductName = true;
                        // The value is rendered once and reused for every SELECT of this key,
                        // including the English and variant passes.
                        string searchValue = WhereFilterValue.ToSqlValue(firstFTValue, "varchar", valueAsParameter);

                        string tabRankMultiplier = string.Empty;

                        // Decodes "Table$$Field$$N" into a table and a rank multiplier:
                        // "ProductBase$$strEAN$$4" gives tabName ProductBase and " * 4". A key
                        // with a single "$$", or nothing after it, uses the default multiplier 2.
                        if (tabName.Contains("$$"))
                        {

                            int idx = tabName.IndexOf("$$");
                            string rankMultiplier = "2";
                            if (idx < tabName.Length - 2)
                            {
                                string rankStr = tabName.Substring(idx + 2);
                                if (!string.IsNullOrEmpty(rankStr) && rankStr.Contains("$$"))
                                {
                                    int idx2 = rankStr.IndexOf("$$");
                                    rankMultiplier = rankStr.Substring(idx2 + 2);
                                }
                            }
                            tabName = tabName.Substring(0, idx);
                            tabRankMultiplier = " * " + rankMultiplier;
                        }

                        //nastavení systémových volieb hodnocení
                        if (options.RankSetting.SuppressCustomSign1 && rankNeeded)
                        {
                            // With ranking, rows whose custom sign expression equals 1 lose 10000.
                            // The text follows the multiplier, giving for example "KeyTable.RANK *
                            // 3 - CASE WHEN ... = 1 THEN 10000 ELSE 0 END".
                            tabRankMultiplier += " - CASE WHEN " + options.RankSetting.CustomSign1SqlExpression + " = 1 THEN 10000 ELSE 0 END";
                        }

                        // From here tabValue holds this key's comma list of field names, not a
                        // default-language table.
                        tabValue = fullTextTabs[key].ToString();
                        string tabValueToLower = tabValue.ToLower();
                        // anyMatchDone records that a LIKE or parameter SELECT already covered
                        // this key, which suppresses the generic full-text SELECT and the English
                        // pass. filterExtended records whether the rank terms need Product and
                        // ProductBase joined.
                        bool anyMatchDone = false;
                        bool filterExtended = false;
                        //hledání do katalogových čísel
                        if (tabValueToLower == "strcataloguenumber" || tabValueToLower == "[strcataloguenumber]")
                        {
                            // A catalogue number starting with '*' or '_' and ending with '*' is
                            // searched by LIKE instead of full text: "_123*" becomes LIKE '123%',
                            // "*123*" becomes LIKE '%123%'.
                            if ((firstFTValue.StartsWith("*") || firstFTValue.StartsWith("_")) && firstFTValue.EndsWith("*"))
                            {
                                string cleanValue = firstFTValue;
                                if (cleanValue.StartsWith("_")) cleanValue = cleanValue.Substring(1);

                                string currentSelect = getCatNumLikeSelect(cleanValue, options.RankSetting);
                                result.Append(currentSelect);
                                anyMatchDone = true;
                            }
                        }

                        //EAN , PN
                        if (!anyMatchDone)
                        {
                            // EAN and product-number keys need only a leading '*' or '_' to switch
                            // to LIKE. The key's list is split, and each EAN or product-number
                            // field gets its own SELECT joined by op, which switches on the outer
                            // grouping. Example: "_590*" gives LIKE '590%'.
                            if (tabValueToLower.Contains("strean") || tabValueToLower.Contains("strproductno"))
                            {
                                if (firstFTValue.StartsWith("*") || firstFTValue.StartsWith("_"))
                                {
                                    string[] EAN_PN = tabValueToLower.Split(',');

                                    bool first = true;
                                    foreach (string ean_pn in EAN_PN)
                                    {
                                        if (!first)
                                        {
                                            result.Append(op);
                                            UseUnion = true;
                                        }

                                        if (ean_pn == "strean" || ean_pn == "[strean]")
                                        {
                                            string cleanValue = firstFTValue;
                                            if (cleanValue.StartsWith("_")) cleanValue = cleanValue.Substring(1);

                                            string currentSelect = getEANLikeSelect(cleanValue, options.RankSetting);
                                            result.Append(currentSelect);
                                            anyMatchDone = true;
                                        }
                                        else if (ean_pn == "strproductno" || ean_pn == "[strproductno]")
                                        {
                                            string cleanValue = firstFTValue;
                                            if (cleanValue.StartsWith("_")) cleanValue = cleanValue.Substring(1);

                                            string currentSelect = getProductNoLikeSelect(cleanValue, options.RankSetting);
                                            result.Append(currentSelect);
                                            anyMatchDone = true;
                                        }

                                        first = false;
                                    }
                                }
                            }
                        }

                        // True for the language text table, or for the ProductLangTextSearch table
                        // when that option is on; && binds tighter than ||, so the option only
                        // qualifies the second name.
                        bool ProductLangTextSearch = tabName.ToLower() == "productbaselangattrs"
                                                    || options.UseProductLangTextSearch == true && tabName.ToLower() == "productlangtextsearch";
                        bool PropertyTextValue = tabName.ToLower() == "propertytextvaluelangattrs" || tabName.ToLower() == "[propertytextvaluelangattrs]";

                        //pokud se netrefilo EAN,PN nebo catcislo, které by hledalo samo sebe
                        if (!anyMatchDone)
                        {
                            bool manufacturerJoin = false;
                            bool PropertyTextValueFTX = false;
                            if (ProductLangTextSearch)
                            {
                                // With UseCommonFulltextField the field list is mapped to combined
                                // columns, for example strName,strDescription becomes
                                // strNameDescription.
                                if (options.UseCommonFulltextField)
                                {
                                    tabValue = getCommonProductTextField(tabValue);
                                }
                            }

                            if (ProductLangTextSearch)
                            {
                                string rankField = "KeyTable.RANK";
                                if (rankByProductName)
                                {
                                    // An empty searchPhrase is replaced by this table's value; the
                                    // parameter keeps that value for the English pass and for
                                    // later keys.
                                    if (string.IsNullOrEmpty(searchPhrase))
                                    {
                                        searchPhrase = firstFTValue;
                                    }

                                    // Replaces the plain KeyTable.RANK with a CASE that lifts
                                    // names equal to, starting with or containing the term, and
                                    // applies the rank settings.
                                    rankField = getIncreasedRankFieldByProductName(rankField, firstFTValue, options.RankSetting, searchPhrase);
                                }

                                result.Append("  Select " + tabName + ".intIDProductBase, " + rankField + tabRankMultiplier + " as Rank \r\n");
                                result.Append("     FROM CONTAINSTABLE(");

                                // When any of these settings is on, Product and ProductBase are
                                // joined after the CONTAINSTABLE so the rank terms built from them
                                // can read product columns.
                                filterExtended = options.RankSetting.ForceInStore
                                                || options.RankSetting.PreferInStore
                                                || options.RankSetting.PreferTip
                                                || options.RankSetting.SuppressCustomSign1
                                                || options.RankSetting.SuppressSoldOut
                                                || options.RankSetting.SuppressCustomSign1Strongly
                                                || options.RankSetting.PreferNewStrongly;
                            }
                            else if (tabName.ToLower() == "manufacturer")
                            {
                                // Manufacturer hits reach products through Product.intID plus the
                                // table name, for example Product.intIDManufacturer, so every
                                // product of a matching manufacturer is returned.
                                result.Append(" Select Product.intIDProductBase, KeyTable.RANK" + tabRankMultiplier + " as Rank from Product \r\n");
                                result.Append("    INNER JOIN CONTAINSTABLE(");

                                manufacturerJoin = true;
                            }
                            else if (PropertyTextValue)
                            {
                                // One SELECT per full-text parameter, each limited to that
                                // parameter's external id and joined by op. The CONTAINSTABLE is
                                // written inside each SELECT, so the shared tail below is skipped.
                                bool first = true;
                                foreach (string paramUID in proParamFts)
                                {
                                    if (!first)
                                    {
                                        result.Append(op);
                                        UseUnion = true;
                                    }

                                    string rankField = "KeyTable.RANK";
                                    string paramUIDValue = paramUID.Replace("'", "''");

                                    result.Append("  -- fulltextove hledani v parametru \n");
                                    result.Append(" Select Product.intIDProductBase, " + rankField + tabRankMultiplier + " as Rank from Product \n");
                                    result.Append("  INNER JOIN ProductBase ON ProductBase.intIDProductBase = Product.intIDProductBase \n");
                                    result.Append("  INNER JOIN ProductPropertyRefinement ON ProductPropertyRefinement.intIDProduct = Product.intIDProduct \n");
                                    result.Append("  INNER JOIN Property ON ProductPropertyRefinement.intIDProperty = Property.intIDProperty \n");
                                    result.Append($"  INNER JOIN ISObject As Property_ISObject ON Property.intIDISObject = Property_ISObject.intIDISObject and Property_ISObject.strExternalID='{paramUIDValue}' \n");
                                    result.Append("   LEFT JOIN ProductPropertyTextValueRefinement ON ProductPropertyTextValueRefinement.intIDProductPropertyRefinement = ProductPropertyRefinement.intIDProductPropertyRefinement \n ");
                                    result.Append("  INNER JOIN PropertyTextValue ON PropertyTextValue.intIDPropertyTextValue = IsNull(ProductPropertyTextValueRefinement.intIDPropertyTextValue, IsNull(ProductPropertyRefinement.intIDDefaultPropertyTextValue, Property.intIDDefaultPropertyTextValue)) \n");
                                    result.Append("  INNER JOIN PropertyTextValueLangAttrs ON PropertyTextValueLangAttrs.intIDPropertyTextValue = PropertyTextValue.intIDPropertyTextValue and (PropertyTextValueLangAttrs.intIDLanguage={CURRENTLANGUAGEID} or PropertyTextValueLangAttrs.intIDLanguage={DEFAULTLANGUAGEID}) \n");
                                    result.Append("  INNER JOIN CONTAINSTABLE(");
                                    result.Append(tabName + ", ");
                                    result.Append("(" + tabValue + "),");
                                    result.Append(searchValue);
                                    result.Append(", LANGUAGE " + Language + ") as KeyTable \n");
                                    result.Append("    ON PropertyTextValueLangAttrs.intIDRow = KeyTable.[Key] \n");

                                    anyMatchDone = true;
                                    first = false;
                                    PropertyTextValueFTX = true;
                                }
                            }
                            else
                            {
                                // For other tables the full-text key itself is read as
                                // intIDProductBase.
                                result.AppendLine("  Select KeyTable.[Key] as intIDProductBase, KeyTable.RANK" + tabRankMultiplier + " as Rank ");
                                result.Append("    from CONTAINSTABLE(");
                            }
                            if (!PropertyTextValueFTX)
                            {
                                result.Append(tabName + ", ");
                                result.Append("(" + tabValue + "),");
                                result.Append(searchValue);
                                result.Append(", LANGUAGE " + Language + ") as KeyTable \n");
                            }

                            if (manufacturerJoin) result.Append("  ON Product.intID" + tabName + " = KeyTable.[Key] \n");

                            // ProductBase hits join Product and ProductBase when rank settings
                            // need them, using the key as the product base id.
                            if (tabName.ToLower() == "productbase")
                            {
                                filterExtended = options.RankSetting.ForceInStore || options.RankSetting.PreferInStore || options.RankSetting.PreferTip
                                                || options.RankSetting.SuppressCustomSign1 || options.RankSetting.SuppressSoldOut || options.RankSetting.SuppressCustomSign1Strongly
                                                || options.RankSetting.PreferNewStrongly;

                                if (filterExtended)
                                {
                                    result.Append("   INNER JOIN Product ON Product.intIDProductBase=KeyTable.[Key] \n");
                                    result.Append("   INNER JOIN ProductBase ON ProductBase.intIDProductBase=Product.intIDProductBase \n");
                                }
                            }
                        }

                        //hledani podle textu v jazyce ktery jste zadal
                        if (ProductLangTextSearch)
                        {
                            // Language text hits must belong to the current language; the row is
                            // matched by intIDRow or, with ProductLangTextSearch, by
                            // intIDLangTextSearch.
                            result.Append("    INNER JOIN " + tabName + " ON " + tabName + "." + langTextSearchQueryField + " = KeyTable.[Key] and " + tabName + ".intIDLanguage={CURRENTLANGUAGEID} \n");

                            if (filterExtended)
                            {
                                result.Append("   INNER JOIN ProductBase ON " + tabName + ".intIDProductBase=ProductBase.intIDProductBase \n");
                                result.Append("   INNER JOIN Product ON Product.intIDProductBase=ProductBase.intIDProductBase \n");
                            }

                            // With ProductLangTextSearch and a time set, texts changed or inserted
                            // after that time are also searched directly in ProductBaseLangAttrs,
                            // with the key's original field list and the time written as
                            // yyyy-MM-dd HH:mm:ss.
                            if (options.UseProductLangTextSearch == true && options.ProductLangTextSearchTime > DateTime.MinValue)
                            {
                                //rozsireni od nejake casove udalosti
                                result.Append(op);
                                result.AppendLine("--hledani mezi novymi texty v ProductBaseLangAttrs");
                                result.Append("  Select KeyTable.[Key] as intIDProductBase, KeyTable.RANK" + tabRankMultiplier + " as Rank from CONTAINSTABLE(");
                                result.Append("ProductBaseLangAttrs, ");
                                result.Append("(" + fullTextTabs[key] + "),");
                                result.Append(searchValue);
                                result.Append(", LANGUAGE " + Language + ") as KeyTable \n");
                                result.AppendLine("    INNER JOIN ProductBaseLangAttrs ON ProductBaseLangAttrs.intIDRow = KeyTable.[Key] and ProductBaseLangAttrs.intIDLanguage={CURRENTLANGUAGEID} ");
                                result.AppendLine($"         AND IsNull(ProductBaseLangAttrs.datChangedOn, ProductBaseLangAttrs.datInsertedOn) > '{options.ProductLangTextSearchTime:yyyy-MM-dd HH:mm:ss}'");

                                if (filterExtended)
                                {
                                    result.AppendLine("   INNER JOIN ProductBase ON ProductBaseLangAttrs.intIDProductBase=ProductBase.intIDProductBase ");
                                    result.AppendLine("   INNER JOIN Product ON Product.intIDProductBase=ProductBase.intIDProductBase ");
                                }
                            }

                            // Adds products that match in the default language but have no
                            // current-language row at all, found by the LEFT JOIN whose intIDRow
                            // is null.
                            if (defLangNeeded)
                            {
                                result.Append(op);
                                result.AppendLine("--hledani v zakladnim jazyce");
                                result.Append("  Select DefLA.intIDProductBase, DefKeyTable.RANK" + tabRankMultiplier + " as Rank from CONTAINSTABLE(");
                                result.Append("ProductBaseLangAttrs, ");
                                result.Append("(" + tabValue + "),");
                                result.Append(searchValue);
                                result.Append(", LANGUAGE " + Language);
                                result.Append(") as DefKeyTable  \n");
                                result.Append("    INNER JOIN ProductBaseLangAttrs as DefLA ON DefLA.intIDRow = DefKeyTable.[Key] and DefLA.intIDLanguage={DEFAULTLANGUAGEID} \n");
                                result.Append("    LEFT JOIN ProductBaseLangAttrs as LA ON LA.intIDProductBase = DefLA.intIDProductBase and LA.intIDLanguage={CURRENTLANGUAGEID} \n");
                                if (filterExtended)
                                {
                                    result.Append("   INNER JOIN ProductBase ON DefLA.intIDProductBase=ProductBase.intIDProductBase \n");
                                    result.Append("   INNER JOIN Product ON Product.intIDProductBase=ProductBase.intIDProductBase \n");
                                }

                                result.Append("  WHERE LA.intIDRow IS NUll -- nalezene vyrobky ve vychozim jazyce ktere nemaji zaznam v aktualnim jazyce \n");
                            }
                        }

                        // Unless Language is English or a LIKE or parameter SELECT already served
                        // this key, the same fields are searched again with LANGUAGE 'English'.
                        // This always adds a SELECT, so the outer grouping is switched on.
                        if (Language.ToUpper() != "ENGLISH" && anyMatchDone == false)
                        {
                            //pustit pro jistotu vyhledani i podle anglicke verze 
                            bool manufacturerJoin = false;

                            if (result.Length > 0) result.Append(op);
                            UseUnion = true;

                            if (ProductLangTextSearch)
                            {
                                string rankField = "KeyTable.RANK";
                                if (rankByProductName)
                                {
                                    rankField = getIncreasedRankFieldByProductName(rankField, firstFTValue, options.RankSetting, searchPhrase);
                                }

                                result.AppendLine("  Select " + tabName + ".intIDProductBase, " + rankField + tabRankMultiplier + " as Rank");
                                result.Append("     from CONTAINSTABLE(");
                            }
                            else if (tabName.ToLower() == "manufacturer")
                            {
                                result.Append(" Select Product.intIDProductBase, KeyTable.RANK" + tabRankMultiplier + " as Rank from Product INNER JOIN CONTAINSTABLE(");
                                manufacturerJoin = true;
                            }
                            else result.Append("  Select KeyTable.[Key] as intIDProductBase, KeyTable.RANK" + tabRankMultiplier + " as Rank from CONTAINSTABLE(");

                            result.Append(tabName + ", ");
                            // The English pass uses the raw field list from fullTextTabs, not the
                            // possibly combined tabValue.
                            result.Append("(" + fullTextTabs[key] + "),");
                            result.Append(searchValue);
                            result.Append(", LANGUAGE 'English') as KeyTable \n");

                            if (manufacturerJoin) result.Append("  ON Product.intID" + tabName + " = KeyTable.[Key] \n");
                            if (ProductLangTextSearch)
                            {
                                result.Append("    INNER JOIN " + tabName + " ON " + tabName + "." + langTextSearchQueryField + " = KeyTable.[Key] and " + tabName + ".intIDLanguage={CURRENTLANGUAGEID} \n");

                                if (filterExtended)
                                {
                                    result.Append("   INNER JOIN Product ON Product.intIDProductBase=" + tabName + ".intIDProductBase \n");
                                    result.Append("   INNER JOIN ProductBase ON Product.intIDProductBase=ProductBase.intIDProductBase \n");
                                }

                                // Default-language fallback for the English pass, matching rows of
                                // the same table by the same key column as the main pass.
                                if (defLangNeeded)
                                {
                                    result.Append(op);
                                    result.Append("  Select DefLA.intIDProductBase, DefKeyTable.RANK" + tabRankMultiplier + " as Rank from CONTAINSTABLE(");
                                    result.Append(tabName + ", ");
                                    result.Append("(" + fullTextTabs[key] + "),");
                                    result.Append(searchValue);
                                    result.Append(", LANGUAGE 'English'");
                                    result.Append(") as DefKeyTable  \n");
                                    result.Append("    INNER JOIN " + tabName + " as DefLA ON DefLA." + langTextSearchQueryField + " = DefKeyTable.[Key] and DefLA.intIDLanguage={DEFAULTLANGUAGEID} \n");
                                    result.Append("    LEFT JOIN " + tabName + " as LA ON LA.intIDProductBase = DefLA.intIDProductBase and LA.intIDLanguage={CURRENTLANGUAGEID} \n");

                                    if (filterExtended)
                                    {
                                        result.Append("   INNER JOIN Product ON Product.intIDProductBase=DefLA.intIDProductBase \n");
                                        result.Append("   INNER JOIN ProductBase ON Product.intIDProductBase=ProductBase.intIDProductBase \n");
                                    }

                                    result.Append("  WHERE LA.intIDRow IS NUll -- nalezene vyrobky ve vychozim jazyce ktere nemaji zaznam v aktualnim jazyce \n");
                                }
                            }
                            else if (tabName.ToLower() == "productbase")
                            {
                                filterExtended = options.RankSetting.ForceInStore || options.RankSetting.PreferInStore || options.RankSetting.PreferTip
                                            || options.RankSetting.SuppressCustomSign1 || options.RankSetting.SuppressSoldOut || options.RankSetting.SuppressCustomSign1Strongly
                                            || options.RankSetting.PreferNewStrongly;

                                if (filterExtended)
                                {
                                    result.Append("   INNER JOIN Product ON Product.intIDProductBase=KeyTable.[Key] \n");
                                    result.Append("   INNER JOIN ProductBase ON ProductBase.intIDProductBase=Product.intIDProductBase \n");
                                }
                            }
                        }

                        // Variants are searched through CoupledProduct, and a hit on a variant's
                        // text credits its main product. Hidden and forbidden variants are
                        // excluded. variantSearchedFields ensures this runs once per field list, even
                        // when several table keys share it.
                        if (ProductLangTextSearch && FullTextSearchInGroup)
                        {
                            if (!variantSearchedFields.ContainsKey(tabValueToLower))
                            {
                                variantSearchedFields.Add(tabValueToLower, true);
                                if (result.Length > 0) result.Append(op + " -- hledani v textovem poli variant \n");
                                // Variant hits get a fixed multiplier of 2, replacing any
                                // multiplier decoded from the key; Max per main product yields one
                                // row per main product however many variants match.
                                tabRankMultiplier = " * 2";
                                result.Append("  Select MainProduct.intIDProductBase, Max(BandedKeyTable.RANK)" + tabRankMultiplier + " as Rank \n");
                                result.Append("  FROM CoupledProduct WITH (NOLOCK)  \n");
                                result.Append("      INNER JOIN Product as BandedProduct WITH (NOLOCK)  ON BandedProduct.intIDProduct = CoupledProduct.intIDCoupledProduct  \n");
                                result.Append("      INNER JOIN Product as MainProduct WITH (NOLOCK)  ON CoupledProduct.intIDProduct = MainProduct.intIDProduct  \n");
                                result.Append("      INNER JOIN " + tabName + " as PBLA WITH (NOLOCK)  ON PBLA.intIDProductBase = BandedProduct.intIDProductBase  AND PBLA.intIDLanguage={CURRENTLANGUAGEID} \n");
                                result.Append("        \n");
                                result.Append("      INNER JOIN CONTAINSTABLE(" + tabName + ", ");
                                result.Append("(" + tabValue + "),");
                                result.Append(searchValue);
                                result.Append(", LANGUAGE " + Language + ") as BandedKeyTable \n");
                                result.Append("       ON BandedKeyTable.[Key] = PBLA.intIDRow \n");
                                result.Append("  WHERE CoupledProduct.intSignificance = 7      \n"); //7 = Variants
                                result.Append("        and BandedProduct.bitHidden=0 \n");
                                result.Append("        and BandedProduct.bitForbidden=0 \n");
                                result.Append("  GROUP BY MainProduct.intIDProductBase      \n");

                                UseUnion = true;

                                // A second variant SELECT in English; here the variant texts are
                                // joined without a language filter.
                                if (Language.ToUpper() != "ENGLISH")
                                {
                                    if (result.Length > 0) result.Append(op + " -- hledani v textovem poli variant jako EN \n");
                                    tabRankMultiplier = " * 2";
                                    result.Append("  Select MainProduct.intIDProductBase, Max(BandedKeyTable.RANK)" + tabRankMultiplier + " as Rank \n");
                                    result.Append("  FROM CoupledProduct WITH (NOLOCK)  \n");
                                    result.Append("      INNER JOIN Product as BandedProduct WITH (NOLOCK)  ON BandedProduct.intIDProduct = CoupledProduct.intIDCoupledProduct  \n");
                                    result.Append("      INNER JOIN Product as MainProduct WITH (NOLOCK)  ON CoupledProduct.intIDProduct = MainProduct.intIDProduct  \n");
                                    result.Append("      INNER JOIN " + tabName + " as PBLA WITH (NOLOCK)  ON PBLA.intIDProductBase = BandedProduct.intIDProductBase  \n");
                                    result.Append("        \n");
                                    result.Append("      INNER JOIN CONTAINSTABLE(" + tabName + ", ");
                                    result.Append("(" + tabValue + "),");
                                    result.Append(searchValue);
                                    result.Append(", LANGUAGE 'English') as BandedKeyTable \n");
                                    result.Append("       ON BandedKeyTable.[Key] = PBLA.intIDRow \n");
                                    result.Append("  WHERE CoupledProduct.intSignificance = 7      \n"); //7 = Variants
                                    result.Append("        and BandedProduct.bitHidden=0 \n");
                                    result.Append("        and BandedProduct.bitForbidden=0 \n");
                                    result.Append("  GROUP BY MainProduct.intIDProductBase      \n");
                                }
                            }
                        }

                        //Search in CatalogueNumbers of product variants

                        if (allCatalogueNos && tabValue == "strCatalogueNumber")
                        {
                            // Variant catalogue numbers are searched only for a key whose field
                            // list is exactly "strCatalogueNumber", case included, and only when
                            // variant search is on. Without the LIKE markers, full text on
                            // ProductBase credits the main product with the best variant rank
                            // times 3.
                            if (FullTextSearchInGroup)
                            {
                                result.Append(op + " -- hledani v katalogovem cisle variant \n");

                                bool multiLike = (firstFTValue.StartsWith("*") || firstFTValue.StartsWith("_")) && firstFTValue.EndsWith("*");
                                if (!multiLike)
                                {
                                    result.Append("    Select MainProduct.intIDProductBase, Max(BandedKeyTable.RANK) * 3 as Rank \n");
                                    result.Append("    FROM CoupledProduct WITH (NOLOCK) \n");
                                    result.Append("       INNER JOIN Product as BandedProduct WITH (NOLOCK)  ON BandedProduct.intIDProduct = CoupledProduct.intIDCoupledProduct \n");
                                    result.Append("       INNER JOIN Product as MainProduct WITH (NOLOCK)  ON MainProduct.intIDProduct = CoupledProduct.intIDProduct \n");
                                    result.Append("       INNER JOIN CONTAINSTABLE(ProductBase, " + "(" + fullTextTabs[key] + "), " + searchValue + ") as BandedKeyTable ON BandedKeyTable.[Key] = BandedProduct.intIDProductBase \n");
                                    result.Append("    WHERE CoupledProduct.intSignificance=7 \n");
                                    result.Append("    GROUP BY MainProduct.intIDProductBase \n");
                                }
                                else
                                {
                                    // LIKE form: every '*' is removed and a leading '_' means
                                    // prefix, so "_12*" gives LIKE '12%' and "*12*" gives LIKE
                                    // '%12%'. With ranking, Max of the 300000/200000/100000 ladder
                                    // is grouped per main product and catalogue number; without
                                    // it, the rank is 0.
                                    string cleanValue = firstFTValue.Replace("*", "");
                                    bool addWhere = false;
                                    if (firstFTValue.StartsWith("_"))
                                    {
                                        cleanValue = cleanValue.Substring(1);
                                        addWhere = true;
                                    }


                                    string innerCatNumRank = string.Empty;
                                    string catNumGroup = string.Empty;
                                    if (rankNeeded)
                                    {
                                        innerCatNumRank = getCatNumRankField(cleanValue, true);
                                        catNumGroup = ", strCatalogueNumber";
                                    }
                                    else innerCatNumRank = "0";

                                    result.Append("    Select MainProduct.intIDProductBase, " + innerCatNumRank + " \n");
                                    result.Append("    FROM CoupledProduct \n");
                                    result.Append("       INNER JOIN Product as BandedProduct ON BandedProduct.intIDProduct = CoupledProduct.intIDCoupledProduct \n");
                                    result.Append("       INNER JOIN Product as MainProduct ON MainProduct.intIDProduct = CoupledProduct.intIDProduct \n");
                                    result.Append("       INNER JOIN ProductBase as BandedPB ON BandedProduct.intIDProductBase = BandedPB.intIDProductBase \n");
                                    result.Append("    WHERE CoupledProduct.intSignificance=7 \n");
                                    if (addWhere) result.Append("       AND BandedPB.strCatalogueNumber LIKE " + WhereFilterValue.ToSqlValue(cleanValue + "%", "varchar", false) + " \n");
                                    else result.Append("       AND BandedPB.strCatalogueNumber LIKE " + WhereFilterValue.ToSqlValue("%" + cleanValue + "%", "varchar", false) + " \n");
                                    result.Append("    GROUP BY MainProduct.intIDProductBase" + catNumGroup + " \n");
                                }
                                UseUnion = true;
                            }
                        }

                        //Search in EANs of product variants

                        if (allEANs && tabValue == "strEAN")
                        {
                            // EAN variant search switches to LIKE on a leading '*' or '_' alone,
                            // without the trailing '*' that catalogue and product numbers require.
                            // The full-text form runs CONTAINSTABLE on Product with the rank times
                            // 4.
                            if (FullTextSearchInGroup)
                            {
                                result.Append(op + " -- hledani v EAN cisle variant \n");

                                bool multiLike = firstFTValue.StartsWith("*") || firstFTValue.StartsWith("_");
                                if (!multiLike)
                                {
                                    result.Append("    Select MainProduct.intIDProductBase, Max(BandedKeyTable.RANK) * 4 as Rank \n");
                                    result.Append("    FROM CoupledProduct WITH (NOLOCK) \n");
                                    result.Append("       INNER JOIN Product as BandedProduct WITH (NOLOCK)  ON BandedProduct.intIDProduct = CoupledProduct.intIDCoupledProduct \n");
                                    result.Append("       INNER JOIN Product as MainProduct WITH (NOLOCK)  ON MainProduct.intIDProduct = CoupledProduct.intIDProduct \n");
                                    result.Append("       INNER JOIN CONTAINSTABLE(Product, " + "(" + fullTextTabs[key] + "), " + searchValue + ") as BandedKeyTable ON BandedKeyTable.[Key] = BandedProduct.intIDProductBase \n");
                                    result.Append("    WHERE CoupledProduct.intSignificance=7 \n");
                                    result.Append("    GROUP BY MainProduct.intIDProductBase \n");
                                }
                                else
                                {
                                    // Example: "_590*" gives LIKE '590%', and "*590" gives LIKE
                                    // '%590%'.
                                    string cleanValue = firstFTValue.Replace("*", "");
                                    bool addWhere = false;
                                    if (firstFTValue.StartsWith("_"))
                                    {
                                        cleanValue = cleanValue.Substring(1);
                                        addWhere = true;
                                    }

                                    string innerEANRank = string.Empty;
                                    string eanGroup = string.Empty;
                                    if (rankNeeded)
                                    {
                                        // With ranking, Max of the ladder over
                                        // BandedProduct.strEAN, grouped together with the EAN;
                                        // otherwise a constant 0.
                                        innerEANRank = getEANRankField(cleanValue, true, "BandedProduct");
                                        eanGroup = ", BandedProduct.strEAN";
                                    }
                                    else { innerEANRank = "0"; }

                                    result.Append("    Select MainProduct.intIDProductBase, " + innerEANRank + " \n");
                                    result.Append("    FROM CoupledProduct \n");
                                    result.Append("       INNER JOIN Product as BandedProduct ON BandedProduct.intIDProduct = CoupledProduct.intIDCoupledProduct \n");
                                    result.Append("       INNER JOIN Product as MainProduct ON MainProduct.intIDProduct = CoupledProduct.intIDProduct \n");
                                    result.Append("       INNER JOIN ProductBase as BandedPB ON BandedProduct.intIDProductBase = BandedPB.intIDProductBase \n");
                                    result.Append("    WHERE CoupledProduct.intSignificance=7 \n");
                                    if (addWhere) result.Append("       AND BandedProduct.strEAN LIKE " + WhereFilterValue.ToSqlValue(cleanValue + "%", "varchar", false) + " \n");
                                    else result.Append("       AND BandedProduct.strEAN LIKE " + WhereFilterValue.ToSqlValue("%" + cleanValue + "%", "varchar", false) + " \n");
                                    result.Append("    GROUP BY MainProduct.intIDProductBase" + eanGroup + " \n");
                                }
                                UseUnion = true;
                            }
                        }
                        if (allProductNos && tabValue == "strProductNo")
                        {
                            // Product numbers follow the catalogue-number rules: LIKE only with a
                            // leading '*' or '_' and a trailing '*', otherwise full text on
                            // Product with the rank times 4.
                            if (FullTextSearchInGroup)
                            {
                                result.Append(op + " -- hledani v ISBN cisle variant \n");

                                bool multiLike = (firstFTValue.StartsWith("*") || firstFTValue.StartsWith("_")) && firstFTValue.EndsWith("*");
                                if (!multiLike)
                                {
                                    result.Append("    Select MainProduct.intIDProductBase, Max(BandedKeyTable.RANK) * 4 as Rank \n");
                                    result.Append("    FROM CoupledProduct WITH (NOLOCK) \n");
                                    result.Append("       INNER JOIN Product as BandedProduct WITH (NOLOCK)  ON BandedProduct.intIDProduct = CoupledProduct.intIDCoupledProduct \n");
                                    result.Append("       INNER JOIN Product as MainProduct WITH (NOLOCK)  ON MainProduct.intIDProduct = CoupledProduct.intIDProduct \n");
                                    result.Append("       INNER JOIN CONTAINSTABLE(Product, " + "(" + fullTextTabs[key] + "), " + searchValue + ") as BandedKeyTable ON BandedKeyTable.[Key] = BandedProduct.intIDProductBase \n");
                                    result.Append("    WHERE CoupledProduct.intSignificance=7 \n");
                                    result.Append("    GROUP BY MainProduct.intIDProductBase \n");
                                }
                                else
                                {
                                    string cleanValue = firstFTValue.Replace("*", "");
                                    bool addWhere = false;
                                    if (firstFTValue.StartsWith("_"))
                                    {
                                        cleanValue = cleanValue.Substring(1);
                                        addWhere = true;
                                    }
                                    string innerPNRank = string.Empty;
                                    string pnGroup = string.Empty;
                                    if (rankNeeded)
                                    {
                                        // With ranking, Max of the ladder over
                                        // BandedProduct.strProductNo, grouped with the number;
                                        // otherwise a constant 0.
                                        innerPNRank = getProductNoRankField(cleanValue, true, "BandedProduct");
                                        pnGroup = ", strProductNo";
                                    }
                                    else innerPNRank = "0";

                                    result.Append("    Select MainProduct.intIDProductBase, " + innerPNRank + " \n");
                                    result.Append("    FROM CoupledProduct \n");
                                    result.Append("       INNER JOIN Product as BandedProduct ON BandedProduct.intIDProduct = CoupledProduct.intIDCoupledProduct \n");
                                    result.Append("       INNER JOIN Product as MainProduct ON MainProduct.intIDProduct = CoupledProduct.intIDProduct \n");
                                    result.Append("       INNER JOIN ProductBase as BandedPB ON BandedProduct.intIDProductBase = BandedPB.intIDProductBase \n");
                                    result.Append("    WHERE CoupledProduct.intSignificance=7 \n");
                                    if (addWhere) result.Append("       AND BandedProduct.strProductNo LIKE " + WhereFilterValue.ToSqlValue(cleanValue + "%", "varchar", false) + " \n");
                                    else result.Append("       AND BandedProduct.strProductNo LIKE " + WhereFilterValue.ToSqlValue("%" + cleanValue + "%", "varchar", false) + " \n");
                                    result.Append("    GROUP BY MainProduct.intIDProductBase" + pnGroup + " \n");
                                }
                                UseUnion = true;
                            }
                        }
                    }

                    // Wraps the union in the max-rank grouping when more than one SELECT may
                    // return the same product; otherwise the placeholder is removed and the single
                    // SELECT is used as it is.
                    if (UseUnion)
                    {
                        result.Replace("{SelectMaxRank}", selectMaxRank);
                        result.Append("  ) as T1 \n ");
                        result.Append("  GROUP BY intIDProductBase \n ");
                    }
                    else result.Replace("{SelectMaxRank}", string.Empty);

                    // Closes the derived table and joins it on ProductBase.intIDProductBase, so
                    // the surrounding query must expose ProductBase.
                    result.Append(") as FTResult" + joinAlias + " ON FTResult" + joinAlias + ".intIDProductBase = ProductBase.intIDProductBase");
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Get Search Expression as Like for Sql Query
        /// </summary>
        /// <param name="phrase"></param>
        /// <returns></returns>
        private string getCleanSearchExpression(string phrase)
        {
            // Punctuation becomes spaces, then runs of five down to two spaces collapse to one,
            // longest first: "a - b" becomes "a   b" and then "a b". The cleaned phrase is
            // compared with the SQL-cleaned strName from getSqlCleanField.
            char[] separators = { '/', ',', '.', '(', ')', '-', '?', '!', ':' };

            string result = phrase;
            foreach (char c in separators) result = result.Replace(c, ' ');

            for (int i = 5; i > 1; i--)
            {
                string whiteSpace = new String(' ', i);
                result = result.Replace(whiteSpace, " ");
            }
            return result;
        }

        /// <summary>
        /// Clean of separators pokud je SQL samotny
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        private string getSqlCleanField(string fieldName)
        {
            // SQL counterpart of getCleanSearchExpression: one nested Replace per character and
            // one per space run, so strName becomes 13 nested calls with Replace(strName,'/', ' ')
            // innermost. Both character lists must stay the same, or the LIKE comparisons on
            // cleaned names stop lining up.
            char[] separators = { '/', ',', '.', '(', ')', '-', '?', '!', ':' };

            string result = fieldName;
            foreach (char c in separators)
            {
                result = "Replace(" + result + ",'" + c.ToString() + "', ' ')";
            }

            for (int i = 5; i > 1; i--)
            {
                string whiteSpace = new String(' ', i);
                result = "Replace(" + result + ", '" + whiteSpace + "', ' ')";
            }
            return result;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="rankField"></param>
        /// <param name="searchValue"></param>
        /// <param name="rankSetting"></param>
        /// <param name="searchPhrase">Celý výraz</param>
        /// <returns></returns>
        private string getIncreasedRankFieldByProductName(string rankField, string searchValue, FulltextRankSetting rankSetting, string searchPhrase)
        {
            string result = "";
            // Splits the full-text value on " AND " and cleans each part. One part produces the
            // single-term expression; several produce the average of the per-term ranks. Several
            // settings below replace result outright and drop every term added before them, so the
            // order of the blocks decides which settings combine.
            string[] andSubexpressions = Regex.Split(searchValue, " AND ");

            List<string> fieldValues = new List<string>();

            foreach (string subExp in andSubexpressions)
            {
                string fieldValue = getCleanSearchValue(subExp);
                fieldValues.Add(fieldValue);
            }

            // The whole phrase, cleaned the same way the SQL cleans strName, drives the prefix and
            // contains tiers.
            string cleanSearchValue = getCleanSearchExpression(searchPhrase);
            string sqlCleanName = getSqlCleanField("strName");

            // pokud je hledana specialni hodnota, ktera je v jadru SQL matchovana pro orderBy, je tohle rychlejsi
            if (fieldValues.Count == 1)
            {
                string onlyFieldVal = fieldValues[0];
                result = getRankFieldByProductNameForValue(rankField, onlyFieldVal, rankSetting);

                // When the cleaned term differs from the raw phrase, extra tiers are tried first:
                // exact phrase 1000000, cleaned name starting with the cleaned phrase 90000,
                // containing it 80000, then the per-term CASE.
                if (!rankSetting.FlatRankForName && onlyFieldVal != searchPhrase)
                {
                    result = "case when strName = " + StrToSqlValue(searchPhrase) + " THEN 1000000 " +
                                      "when " + sqlCleanName + " like " + StrToSqlValue(cleanSearchValue + "%") + " THEN 90000 " +
                                      "when " + sqlCleanName + " like " + StrToSqlValue("%" + cleanSearchValue + "%") + " THEN 80000 " +
                                      "ELSE " + result + " END ";
                }

                // Sold-out products lose 20000 unless their name equals the phrase exactly.
                if (rankSetting.SuppressSoldOut)
                {
                    result = result + " - CASE WHEN strName = " + StrToSqlValue(searchPhrase) + " OR Product.bitSoldOut = 0 THEN 0 ELSE 20000 END";
                }

                // Products whose custom sign expression is not 0 lose 20000, again unless the name
                // equals the phrase.
                if (rankSetting.SuppressCustomSign1)
                {
                    result = result + " - CASE WHEN strName = " + StrToSqlValue(searchPhrase) + " OR " + rankSetting.CustomSign1SqlExpression + " = 0 THEN 0 ELSE 20000 END";
                }

                // Replaces everything built so far: exact name 1000000, cleaned name LIKE the
                // cleaned phrase without wildcards 900000, custom sign equal to 1 100000, else 0,
                // plus a hundredth of [Rank]. Only the additions after this block still apply.
                if (rankSetting.SuppressCustomSign1Strongly)
                {
                    result = " CASE WHEN strName = " + StrToSqlValue(searchPhrase) + " THEN 1000000       " +
                             "WHEN " + sqlCleanName + " like " + StrToSqlValue(cleanSearchValue) +
                             " THEN 900000        " +
                             "WHEN " + rankSetting.CustomSign1SqlExpression + " = 1 THEN 100000       " +
                             "ELSE 0 END " +
                           " + [Rank]/100";
                }


                // Bonuses add up: in stock +10000, tip +10000, ForceInStore another +100000 for
                // in-stock products. PreferNew subtracts the product's age in days, so a product
                // added 30 days ago loses 30.
                if (rankSetting.PreferInStore) result += " + CASE WHEN Product.bitNotInStore=0 THEN 10000 ELSE 0 END";

                if (rankSetting.PreferTip) result += " + CASE WHEN Product.bitTip=1 THEN 10000 ELSE 0 END";

                if (rankSetting.ForceInStore) result += " + CASE WHEN Product.bitNotInStore=0 then 100000 ELSE 0 END ";

                if (rankSetting.PreferNew) result += " - DateDiff(day, Product.datAddedOn, GetDate())";

                // Replaces result entirely: exact name 1000000, cleaned match 900000, otherwise
                // minus the age in days with optional custom-sign penalties of 100000 and 20000.
                // Every earlier term is dropped.
                if (rankSetting.PreferNewStrongly)
                {
                    string addDateDiff = " -DateDiff(day, Product.datAddedOn, GetDate()) ";

                    result = "CASE WHEN strName = " + StrToSqlValue(searchPhrase) + " THEN 1000000 " +
                      "when " + sqlCleanName + " like " + StrToSqlValue(cleanSearchValue) + " THEN 900000 " +
                      "ELSE " + addDateDiff;

                    if (rankSetting.SuppressCustomSign1Strongly)
                    {
                        result = result + " -CASE WHEN " + rankSetting.CustomSign1SqlExpression + " = 1 THEN 100000 ELSE 0 END";
                    }

                    if (rankSetting.SuppressCustomSign1)
                    {
                        result = result + " - CASE WHEN " + rankSetting.CustomSign1SqlExpression + " = 1 THEN 20000 ELSE 0 END";
                    }

                    result = result + " END";
                }
            }
            else
            {
                // Each term's CASE is divided by the term count and the quotients are summed, so
                // two terms each scoring 100000 give 50000 + 50000 = 100000.
                foreach (string fieldValue in fieldValues)
                {
                    if (!string.IsNullOrEmpty(result)) result = result + " + ";
                    result = result + getRankFieldByProductNameForValue(rankField, fieldValue, rankSetting) + " / " + fieldValues.Count.ToString();
                }

                // Multi-term tiers start at 100000 for an exact phrase, below the single-term
                // 1000000, and apply whether or not the phrase differs from the terms.
                if (!rankSetting.FlatRankForName)
                {
                    result = "case when strName = " + StrToSqlValue(searchPhrase) + " THEN 100000 " +
                                      "when " + sqlCleanName + " like " + StrToSqlValue(cleanSearchValue + "%") + " THEN 90000 " +
                                      "when " + sqlCleanName + " like " + StrToSqlValue("%" + cleanSearchValue + "%") + " THEN 80000 " +
                                      "ELSE " + result + " END ";
                }

                // Replaces the expression as in the single-term branch, but here the sold-out and
                // custom-sign penalties below are still added after it.
                if (rankSetting.SuppressCustomSign1Strongly)
                {
                    result = " CASE WHEN strName = " + StrToSqlValue(searchPhrase) + " THEN 1000000       " +
                            "WHEN " + sqlCleanName + " like " + StrToSqlValue(cleanSearchValue) +
                            " THEN 900000        " +
                            "WHEN " + rankSetting.CustomSign1SqlExpression + " = 1 THEN 100000       " +
                            "ELSE 0 END " +
                          " + [Rank]/100";
                }

                // The multi-term sold-out penalty is 10000, half the single-term one.
                if (rankSetting.SuppressSoldOut)
                {
                    result = result + " - CASE WHEN strName = " + StrToSqlValue(searchPhrase) + " OR Product.bitSoldOut = 0 THEN 0 ELSE 10000 END";
                }

                if (rankSetting.SuppressCustomSign1)
                {
                    // Half the single-term penalty: this subtracts 10000 when the flag is not 0,
                    // that is, for flagged products.
                    result = result + " - CASE WHEN strName = " + StrToSqlValue(searchPhrase) + " OR " + rankSetting.CustomSign1SqlExpression + " = 0 THEN 0 ELSE 10000 END";
                }
                

                if (rankSetting.PreferInStore) result += " + CASE WHEN Product.bitNotInStore=0 THEN 10000 ELSE 0 END";

                if (rankSetting.PreferTip) result += " + CASE WHEN Product.bitTip=1 THEN 10000 ELSE 0 END";

                if (rankSetting.ForceInStore) result += " + CASE WHEN Product.bitNotInStore=0 then 100000 ELSE 0 END ";

                if (rankSetting.PreferNew) result += " - DateDiff(day, Product.datAddedOn, GetDate())";

                // As in the single-term branch, this drops every term added before it.
                if (rankSetting.PreferNewStrongly)
                {
                    string addDateDiff = " -DateDiff(day, Product.datAddedOn, GetDate()) ";

                    result = "CASE WHEN strName = " + StrToSqlValue(searchPhrase) + " THEN 1000000 " +
                      "when " + sqlCleanName + " like " + StrToSqlValue(cleanSearchValue) + " THEN 900000 " +
                      "ELSE " + addDateDiff;

                    if (rankSetting.SuppressCustomSign1Strongly)
                    {
                        result = result + " -CASE WHEN " + rankSetting.CustomSign1SqlExpression + " = 1 THEN 100000 ELSE 0 END";
                    }

                    if (rankSetting.SuppressCustomSign1)
                    {
                        result = result + " - CASE WHEN " + rankSetting.CustomSign1SqlExpression + " = 1 THEN 20000 ELSE 0 END";
                    }

                    result = result + " END";
                }
            }

            return result;
        }

        /// <summary>
        /// Returns SQL snippet rankign the search result for specified search keyword value
        /// </summary>
        /// <param name="rankField"></param>
        /// <param name="searchValue"></param>
        /// <param name="rankSetting"></param>
        /// <returns></returns>
        private string getRankFieldByProductNameForValue(string rankField, string searchValue, FulltextRankSetting rankSetting)
        {
            // Flat mode gives 100000 to any name containing the term and keeps the full-text rank
            // otherwise. Tiered mode: exact 100000; prefix 90000 minus the name length; a word
            // starting with the term 80000 minus ten times its position minus the length; else the
            // full-text rank. Example: term "chair" and name "Office chair" (12 characters) hit
            // the third tier at position 8, giving 80000 - 80 - 12 = 79908.
            string result = string.Empty;

            if (rankSetting.FlatRankForName)
                result = "CASE WHEN strName like " + StrToSqlValue("%" + searchValue + "%") + " THEN 100000 " +
                         "ELSE " + rankField + " END";

            else
            {
                result = "CASE WHEN strName = " + StrToSqlValue(searchValue) + " THEN 100000 " +
                                      "WHEN strName like " + StrToSqlValue(searchValue + "%") + " THEN 90000 - len(strName) " +
                                      "WHEN strName like " + StrToSqlValue("% " + searchValue + "%") + " then 80000-10*CharIndex(" + StrToSqlValue(searchValue) + ", strName)-Len(strName) " +
                                      "ELSE " + rankField + " END";
            }

            return result;
        }

        private static string StrToSqlValue(string item)
        {
            // Renders a varchar literal with valueAsParameter false, as every equality and LIKE
            // test in the rank expressions uses.
            return WhereFilterValue.ToSqlValue(item, "varchar", false);
        }

        /// <summary>
        /// Metoda vymeze ze zadane hodnoty search value
        /// </summary>
        /// <param name="searchValue"></param>
        /// <returns></returns>
        private string getCleanSearchValue(string searchValue)
        {
            // Reduces one full-text term to plain text: drop every '*', trim, strip one pair of
            // outer parentheses, then one pair of double quotes. Example:
            // (FORMSOF(INFLECTIONAL,chair) or "chair*") loses its asterisk and parentheses, and
            // the FORMSOF block then yields chair.
            string result = searchValue.Replace("*", "").Trim();
            if (result.StartsWith("(") && result.EndsWith(")")) result = result.Substring(1, result.Length - 2);
            if(result.StartsWith("\"") && result.EndsWith("\"")) result = result.Substring(1, result.Length - 2);

            if (result.Contains("FORMSOF("))
            {
                // Takes the text after "FORMSOF(" (8 characters), drops a leading "INFLECTIONAL,"
                // (13), and cuts at ") or ". If that marker is missing or at position 0, the
                // result stays as it was before this block.
                int formsofStart = result.IndexOf("FORMSOF(");

                string inform = result.Substring(formsofStart + 8);
                if (inform.StartsWith("INFLECTIONAL,")) inform = inform.Substring(13);

                int endInformSOF = inform.IndexOf(") or ");

                if (endInformSOF > 0)
                {
                    inform = inform.Substring(0, endInformSOF);
                    result = inform;
                }
            }
            return result;
        }


        /// <summary>
        /// Pokud bylo vstupem [pole] vraci pole - odstraneni hranatych zavorek
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        private string trimBrackets(string fieldName)
        {
            // Only a matching outer pair is removed: "[strName]" gives "strName", "[strName" is
            // returned unchanged.
            if (fieldName.StartsWith("[") && fieldName.EndsWith("]")) return fieldName.Substring(1, fieldName.Length - 2);
            else return fieldName;
        }

        private string getCommonProductTextField(string fieldNames)
        {
            // Maps a field list to combined full-text columns after lower-casing and unbracketing
            // the names. Name, description and enhanced description together with any strText1 to
            // strText5 give strAll; the three alone give strNameDescriptionEnhancedDescription,
            // name and description give strNameDescription, each with strKeywords appended when
            // listed. With no match the input is returned unchanged, in its original case and
            // brackets.
            string[] fNames = fieldNames.ToLower().Split(',');
            for (int j = 0; j < fNames.Length; j++)
            {
                fNames[j] = trimBrackets(fNames[j]);
            }

            bool name = Array.IndexOf<string>(fNames, "strname") >= 0;
            bool description = Array.IndexOf<string>(fNames, "strdescription") >= 0;
            bool enhanceddescription = Array.IndexOf<string>(fNames, "enhanceddescription") >= 0;
            bool htmlnote = Array.IndexOf<string>(fNames, "strtext1") >= 0;
            bool perex = Array.IndexOf<string>(fNames, "strtext2") >= 0;
            bool stranka2 = Array.IndexOf<string>(fNames, "strtext3") >= 0;
            bool stranka3 = Array.IndexOf<string>(fNames, "strtext4") >= 0;
            bool catalogueText = Array.IndexOf<string>(fNames, "strtext5") >= 0;
            bool keywords = Array.IndexOf<string>(fNames, "strkeywords") >= 0;
            

            bool allText = false;
            if ((name && description && enhanceddescription) && (htmlnote || perex || stranka2 || stranka3 || catalogueText)) allText = true;

            string result = string.Empty;

            if (allText)
            {
                result = "strAll";
                return result;
            }

            int nFound = 0;

            if (name && description && enhanceddescription)
            {
                result = "strNameDescriptionEnhancedDescription";
                nFound = 3;

                if (keywords)
                {
                    result += ",strKeywords";
                    nFound++;
                }
            }
            else if (name && description)
            {
                result = "strNameDescription";
                nFound = 2;
                if (keywords)
                {
                    result += ",strKeywords";
                    nFound++;
                }
            }

            if (!string.IsNullOrEmpty(result))
            {
                // Fields not covered are appended in lower case:
                // "strName,strDescription,[strText9]" gives "strNameDescription,strtext9", since
                // nFound 2 is below the 3 names and strtext9 is not one of the four known fields.
                if (nFound < fNames.Length)
                {
                    //need to add others
                    string[] knownTextExport = "strname;strdescription;enhanceddescription;strkeywords".Split(';');
                    foreach (string fieldName in fNames)
                    {
                        bool exportedAlready = Array.IndexOf(knownTextExport, fieldName) != -1;

                        if (!exportedAlready)
                        {
                            result = result + "," + fieldName;
                        }

                    }
                }

                return result;
            }
            else return fieldNames;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="searchValue"></param>
        /// <returns></returns>
        private static string getCatNumLikeSelect(string searchValue, FulltextRankSetting rankSetting)
        {
            // The LIKE pattern keeps asterisks as '%' while the rank is computed on the value
            // without them: "123*" gives LIKE '123%' and the 300000/200000/100000 ladder on "123".
            // Rows come straight from ProductBase, with the rank column aliased RANK.
            string cleanValue = searchValue.Replace("*", "");

            string rankField = getCatNumRankField(cleanValue, false);

            string select = " Select intIDProductBase, " + rankField + " from ProductBase WHERE strCatalogueNumber LIKE " + WhereFilterValue.ToSqlValue(searchValue.Replace('*', '%'), "varchar", false) + "  \n";
            return select;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="searchValue"></param>
        /// <returns></returns>
        private static string getEANLikeSelect(string searchValue, FulltextRankSetting rankSetting)
        {
            // Same as the catalogue form but on Product.strEAN; rows are per product, so a product
            // base can appear once for each matching product.
            string cleanValue = searchValue.Replace("*", "");
            string rankField = getEANRankField(cleanValue, false, string.Empty);

            string select = " Select intIDProductBase, " + rankField + " from Product WHERE strEAN LIKE " + WhereFilterValue.ToSqlValue(searchValue.Replace('*', '%'), "varchar", false) + "  \n";
            return select;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="searchValue"></param>
        /// <returns></returns>
        private static string getProductNoLikeSelect(string searchValue, FulltextRankSetting rankSetting)
        {
            // Same as the EAN form, on Product.strProductNo.
            string cleanValue = searchValue.Replace("*", "");
            string rankField = getProductNoRankField(cleanValue, false, string.Empty);


            string select = " Select intIDProductBase, " + rankField + " from Product WHERE strProductNo LIKE " + WhereFilterValue.ToSqlValue(searchValue.Replace('*', '%'), "varchar", false) + "  \n";
            return select;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="cleanValue"></param>
        /// <param name="asMax"></param>
        /// <returns></returns>
        private static string getCatNumRankField(string cleanValue, bool asMax)
        {
            return getRankField(cleanValue, "strCatalogueNumber", asMax);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="cleanValue"></param>
        /// <param name="asMax"></param>
        /// <param name="prefix"></param>
        /// <returns></returns>
        private static string getEANRankField(string cleanValue, bool asMax, string prefix)
        {
            // A prefix qualifies the column, so "BandedProduct" gives BandedProduct.strEAN as the
            // variant joins need; an empty prefix leaves it bare.
            string fieldName = "strEAN";
            if (!string.IsNullOrEmpty(prefix)) fieldName = prefix + "." + fieldName;
            return getRankField(cleanValue, fieldName, asMax);
        }


        /// <summary>
        /// 
        /// </summary>
        /// <param name="cleanValue"></param>
        /// <param name="asMax"></param>
        /// <param name="prefix"></param>
        /// <returns></returns>
        private static string getProductNoRankField(string cleanValue, bool asMax, string prefix)
        {
            string fieldName = "strProductNo";
            if (!string.IsNullOrEmpty(prefix)) fieldName = prefix + "." + fieldName;
            return getRankField(cleanValue, fieldName, asMax);
        }


        /// <summary>
        /// 
        /// </summary>
        /// <param name="cleanValue"></param>
        /// <param name="fieldName"></param>
        /// <param name="asMax"></param>
        /// <returns></returns>
        private static string getRankField(string cleanValue, string fieldName, bool asMax)
        {
            // Rank ladder for codes: equal to the value 300000, starting with it 200000, anything
            // else 100000. With asMax, "Max" is prefixed to the opening parenthesis, giving
            // Max(case ... end) as RANK for use under GROUP BY.
            string field = "(case when " + fieldName + " = " + WhereFilterValue.ToSqlValue(cleanValue, "varchar", false) + " then 300000 \n";
            field += " when " + fieldName + " like " + WhereFilterValue.ToSqlValue(cleanValue + "%", "varchar", false) + " then 200000 else 100000 end) as RANK";
            if (asMax) field = "Max" + field;
            return field;
        }


        private BusinessConfig.AvailableWhereConstraint GetAvailConstraint(List<BusinessConfig.AvailableWhereConstraint> availConstrs, BusinessConfig.ConstraintDef constraintDef)
        {
            foreach (BusinessConfig.AvailableWhereConstraint item in availConstrs)
            {
                // Matches a constraint by name ignoring case; the first hit wins and null means no
                // match. Every entry is cast to QueryConstraint, so the list must hold only that
                // type.
                if (((BusinessConfig.QueryConstraint)item).Constraint.ToLower() == constraintDef.Name.ToLower()) return item;
            }
            return null;
        }

        #endregion Public Methods

        #region IFilter Members

        public override string ToDynSql(List<BusinessConfig.AvailableWhereConstraint> availConstrs, bool useEncryption, int indexFrom, int indexTo)
        {
            // The index-range form is not specialised here; the base class builds it.
            return base.ToDynSql(availConstrs, useEncryption, indexFrom, indexTo);
        }

        public override string ToText()
        {
            return base.ToText();
        }

        #endregion
    }
}
