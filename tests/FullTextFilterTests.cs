/*
 * xUnit tests that build filter trees from a FilterBindOperator root and check the SQL and text
 * they render. Each test adds full-text nodes through AddContains and renders them against a fresh
 * list from AvailConstrs, where each constraint name maps to a full-text expression. The WHERE
 * tests cover language clauses, NOT subtrees, index ranges and dropped empty children. The join
 * tests cover ranking, LIKE paths, alias numbering and search-table options, and the last tests
 * check constraint lookup and value quoting.
 */
using System;
using System.Collections.Generic;
using Quaretix.InShop.BusinessLayer.BusinessConfig;
using Quaretix.InShop.BusinessLayer.DynSql;
using Xunit;

namespace DynamicSqlFullText.Tests
{
    public class FullTextFilterTests
    {
        /// <summary>
        /// Only ProductName is a language-text constraint, and each name matches one entry of
        /// AvailConstrs.
        /// </summary>
        private static readonly ConstraintDef ProductName = new ConstraintDef { Name = "ProductName", LangText = true };
        private static readonly ConstraintDef ProductDescription = new ConstraintDef { Name = "ProductDescription" };
        private static readonly ConstraintDef CatalogueNumber = new ConstraintDef { Name = "CatalogueNumber" };
        private static readonly ConstraintDef ProductParam = new ConstraintDef { Name = "ProductParam" };
        private static readonly ConstraintDef ManufacturerName = new ConstraintDef { Name = "ManufacturerName" };

        /// <summary>
        /// A new list is built on each call, so no test sees another's changes; ProductName alone
        /// carries a default-language table and condition, which the fallback assertions rely on.
        /// </summary>
        private static List<AvailableWhereConstraint> AvailConstrs()
        {
            return new List<AvailableWhereConstraint>
            {
                new QueryConstraint { Constraint = "ProductName", FullTextExpression = "ProductBaseLangAttrs.strName", DefLangTable = "DefLangAttrs", DefLangCondition = "DefLangAttrs.bitDefault = 1" },
                new QueryConstraint { Constraint = "ProductDescription", FullTextExpression = "ProductBaseLangAttrs.strDescription" },
                new QueryConstraint { Constraint = "CatalogueNumber", FullTextExpression = "ProductBase.strCatalogueNumber" },
                new QueryConstraint { Constraint = "ProductParam", FullTextExpression = "PropertyTextValueLangAttrs.strValue" },
                new QueryConstraint { Constraint = "ManufacturerName", FullTextExpression = "Manufacturer.strName" }
            };
        }

        /// <summary>
        /// AddContainsOperator already links the node to parent, so only the leaves need adding;
        /// with no filters the node stays empty.
        /// </summary>
        private static FilterContainsBindOperator AddContains(FilterBindOperator parent, params WhereFilterValue[] filters)
        {
            FilterContainsBindOperator contains = parent.AddContainsOperator();
            contains.ChildItems.AddRange(filters);
            return contains;
        }

        /// <summary>
        /// Result index 0 means the first join's alias is FTResult.
        /// </summary>
        private static string Join(FilterBindOperator node, FulltextOptions options, string searchPhrase)
        {
            return node.ToDynSqlJoin(AvailConstrs(), false, true, true, 0, options, searchPhrase);
        }

        /// <summary>
        /// Name and description share ProductBaseLangAttrs and are expected in one CONTAINS over
        /// both columns, the catalogue number in its own, each repeated in English, with a
        /// default-language branch for the name. Splitting on the Czech clause gives 4 parts, so
        /// exactly 3 Czech clauses appear. An empty full-text node renders an empty string.
        /// </summary>
        [Fact]
        public void WhereFragmentHasOneContainsPerTableWithDefaultLanguageAndEnglishFallback()
        {
            FilterBindOperator root = new FilterBindOperator(null);
            FilterContainsBindOperator contains = AddContains(root, new WhereFilterValue(ProductName, "kolo"), new WhereFilterValue(ProductDescription, "kolo"), new WhereFilterValue(CatalogueNumber, "kolo"));

            string sql = contains.ToDynSql(AvailConstrs(), false);

            Assert.StartsWith("(CONTAINS (", sql);
            Assert.EndsWith("))", sql);
            Assert.Contains("CONTAINS ((ProductBaseLangAttrs.strName,ProductBaseLangAttrs.strDescription),'kolo', LANGUAGE 'Czech')", sql);
            Assert.Contains("CONTAINS ((ProductBase.strCatalogueNumber),'kolo', LANGUAGE 'Czech')", sql);
            Assert.Contains(" OR (DefLangAttrs.bitDefault = 1 AND CONTAINS ((DefLangAttrs.strName),'kolo', LANGUAGE 'Czech'))", sql);
            Assert.Contains("CONTAINS ((ProductBaseLangAttrs.strName,ProductBaseLangAttrs.strDescription),'kolo', LANGUAGE 'English')", sql);
            Assert.Contains(" OR (DefLangAttrs.bitDefault = 1 AND CONTAINS ((DefLangAttrs.strName),'kolo', LANGUAGE 'English'))", sql);
            Assert.Equal(4, sql.Split("LANGUAGE 'Czech'").Length);

            Assert.Equal(string.Empty, AddContains(root).ToDynSql(AvailConstrs(), false));
        }

        /// <summary>
        /// With withFullText false, the full-text node directly under root renders nothing, so the
        /// tree is empty; a full-text node under NOT is still expected to render.
        /// </summary>
        [Fact]
        public void WhereFragmentWithoutFullTextKeepsContainsOnlyUnderNot()
        {
            FilterBindOperator root = new FilterBindOperator(null);
            AddContains(root, new WhereFilterValue(ProductName, "kolo"));
            Assert.Equal(string.Empty, root.ToDynSql(AvailConstrs(), false, false));

            FilterBindOperator notNode = new FilterBindOperator(root) { EnumOperator = EnumBindOperator.NOT };
            AddContains(notNode, new WhereFilterValue(CatalogueNumber, "AB1"));
            string sql = root.ToDynSql(AvailConstrs(), false, false);

            Assert.StartsWith("(NOT ((CONTAINS ((ProductBase.strCatalogueNumber),'AB1', LANGUAGE 'Czech')", sql);
            Assert.DoesNotContain("kolo", sql);
        }

        /// <summary>
        /// With null options, the name's rank is expected as a CASE giving 100000 for an exact
        /// match and the CONTAINSTABLE rank otherwise, times 3, while another SELECT weighs its
        /// rank by 5. The SELECTs are joined by UNION ALL under an outer MAX per product, joined as
        /// FTResult.
        /// </summary>
        [Fact]
        public void RankedJoinWeightsTheNameAndWrapsTheUnionInTheOuterMax()
        {
            FilterBindOperator root = new FilterBindOperator(null);
            AddContains(root, new WhereFilterValue(ProductName, "kolo"), new WhereFilterValue(CatalogueNumber, "kolo"));

            string sql = Join(root, null, "kolo");

            Assert.StartsWith("-- fulltext join \n INNER JOIN (Select intIDProductBase, Max(Rank) as Rank from ( \n", sql);
            Assert.Contains("CASE WHEN strName = 'kolo' THEN 100000 ", sql);
            Assert.Contains("ELSE KeyTable.RANK END * 3 as Rank", sql);
            Assert.Contains("FROM CONTAINSTABLE(ProductBaseLangAttrs, (strName),'kolo', LANGUAGE 'Czech') as KeyTable", sql);
            Assert.Contains("--hledani v zakladnim jazyce", sql);
            Assert.Contains("KeyTable.RANK * 5 as Rank", sql);
            Assert.Contains("UNION ALL \n", sql);
            Assert.EndsWith("  ) as T1 \n   GROUP BY intIDProductBase \n ) as FTResult ON FTResult.intIDProductBase = ProductBase.intIDProductBase", sql);

            // One table searched in Czech gets the English SELECT too, so it is grouped as well.
            FilterBindOperator manufacturerRoot = new FilterBindOperator(null);
            AddContains(manufacturerRoot, new WhereFilterValue(ManufacturerName, "kolo"));
            // Called directly rather than through Join so that rankNeeded can be false.
            string manufacturer = manufacturerRoot.ToDynSqlJoin(AvailConstrs(), false, false, true, 0, null, "kolo");

            Assert.Contains("CONTAINSTABLE(Manufacturer, (strName),'kolo', LANGUAGE 'English') as KeyTable", manufacturer);
            Assert.StartsWith("-- fulltext join \n INNER JOIN (Select intIDProductBase, Max(Rank) as Rank from ( \n", manufacturer);
        }

        /// <summary>
        /// For the value *AB1* the catalogue number is expected through LIKE '%AB1%', ranking an
        /// exact AB1 at 300000, a prefix match at 200000 and any other at 100000, with no
        /// CONTAINSTABLE. The parameter leaf, with search phrase red, is expected as LIKE 'red'
        /// filtered by the property's external id.
        /// </summary>
        [Fact]
        public void RankedJoinServesCatalogueNumberPatternsAndParameterValuesByLike()
        {
            FilterBindOperator root = new FilterBindOperator(null);
            AddContains(root, new WhereFilterValue(CatalogueNumber, "*AB1*"));
            string catalogue = Join(root, new FulltextOptions(), "*AB1*");

            Assert.Contains(" Select intIDProductBase, (case when strCatalogueNumber = 'AB1' then 300000 \n when strCatalogueNumber like 'AB1%' then 200000 else 100000 end) as RANK from ProductBase WHERE strCatalogueNumber LIKE '%AB1%'", catalogue);
            Assert.Contains("AND BandedPB.strCatalogueNumber LIKE '%AB1%'", catalogue);
            Assert.DoesNotContain("CONTAINSTABLE", catalogue);

            FilterBindOperator paramRoot = new FilterBindOperator(null);
            AddContains(paramRoot, new WhereFilterValue(ProductParam, "_red_") { ParamUID = "COLOR" });
            string param = Join(paramRoot, new FulltextOptions(), "red");

            Assert.StartsWith("-- fulltext join \n INNER JOIN (  -- hledani v parametru operatorem LIKE", param);
            Assert.Contains("Property_ISObject.strExternalID='COLOR'", param);
            Assert.Contains(" WHERE PropertyTextValueLangAttrs.strValue like 'red'\n", param);
            Assert.EndsWith(") as FTResult ON FTResult.intIDProductBase = ProductBase.intIDProductBase", param);

            // A LIKE value and a full-text value of parameters are two SELECTs under the outer MAX.
            FilterBindOperator twoParamsRoot = new FilterBindOperator(null);
            // Unlike the single LIKE join above, which has no outer SELECT, these two leaves start
            // with the outer MAX.
            AddContains(twoParamsRoot, new WhereFilterValue(ProductParam, "_red_") { ParamUID = "COLOR" }, new WhereFilterValue(ProductParam, "cotton") { ParamUID = "MATERIAL" });
            string twoParams = Join(twoParamsRoot, new FulltextOptions(), "red");

            Assert.StartsWith("-- fulltext join \n INNER JOIN (Select intIDProductBase, Max(Rank) as Rank from ( \n  -- hledani v parametru operatorem LIKE", twoParams);
            Assert.Contains("UNION ALL \n  -- fulltextove hledani v parametru", twoParams);
        }

        /// <summary>
        /// ToDynSqlJoin gives each child resIndex plus the count of non-empty joins so far. The NOT
        /// child's join is empty and adds none, so the catalogue node gets 0 (FTResult) and the
        /// description node 1 (FTResult1). The joins are separated by a newline, and splitting on "
        /// ON FTResult" gives 3 parts.
        /// </summary>
        [Fact]
        public void RankedJoinIsEmptyUnderNotAndLaterJoinsTakeTheNextFreeAlias()
        {
            FilterBindOperator root = new FilterBindOperator(null);
            FilterBindOperator notNode = new FilterBindOperator(root) { EnumOperator = EnumBindOperator.NOT };
            AddContains(notNode, new WhereFilterValue(ProductName, "kolo"));
            Assert.Equal(string.Empty, Join(root, null, "kolo"));

            AddContains(root, new WhereFilterValue(CatalogueNumber, "kolo"));
            AddContains(root, new WhereFilterValue(ProductDescription, "kolo"));
            string[] joins = Join(root, null, "kolo").Split(" ON FTResult");

            Assert.Equal(3, joins.Length);
            Assert.EndsWith(") as FTResult", joins[0]);
            Assert.StartsWith(".intIDProductBase = ProductBase.intIDProductBase\n-- fulltext join", joins[1]);
            Assert.EndsWith(") as FTResult1", joins[1]);
        }

        /// <summary>
        /// The name is expected in ProductLangTextSearch, joined back by its key. Rows of
        /// ProductBaseLangAttrs whose change time, or insert time when none, is after
        /// ProductLangTextSearchTime are also expected, and the base-language marker is absent.
        /// PreferInStore joins Product through DefLA instead.
        /// </summary>
        [Fact]
        public void RankedJoinReadsTheSearchTableOptions()
        {
            FilterBindOperator root = new FilterBindOperator(null);
            AddContains(root, new WhereFilterValue(ProductName, "kolo"));
            FulltextOptions options = new FulltextOptions { UseProductLangTextSearch = true, ProductLangTextSearchTime = new DateTime(2026, 12, 1, 8, 30, 0) };

            string sql = Join(root, options, "kolo");

            Assert.Contains("FROM CONTAINSTABLE(ProductLangTextSearch, (strName),'kolo', LANGUAGE 'Czech')", sql);
            Assert.Contains("INNER JOIN ProductLangTextSearch ON ProductLangTextSearch.intIDLangTextSearch = KeyTable.[Key]", sql);
            Assert.Contains("IsNull(ProductBaseLangAttrs.datChangedOn, ProductBaseLangAttrs.datInsertedOn) > '2026-12-01 08:30:00'", sql);
            Assert.DoesNotContain("--hledani v zakladnim jazyce", sql);

            // A rank setting on Product columns joins Product by the default-language row's product base.
            string extended = Join(root, new FulltextOptions { RankSetting = new FulltextRankSetting { PreferInStore = true } }, "kolo");

            Assert.Contains("INNER JOIN Product ON Product.intIDProductBase=DefLA.intIDProductBase", extended);
            Assert.DoesNotContain("=DefKeyTable.[Key]", extended);
        }

        /// <summary>
        /// ToText binds each node's children by its operator, writing NOT as NOT (...) around them.
        /// The childless node added last renders empty and bindFragments drops it, so no trailing
        /// AND appears.
        /// </summary>
        [Fact]
        public void TextOfTheTreeBindsChildrenByTheirOperators()
        {
            FilterBindOperator root = new FilterBindOperator(null);
            AddContains(root, new WhereFilterValue(ProductName, "kolo"), new WhereFilterValue(CatalogueNumber, "AB1"));
            FilterBindOperator notNode = new FilterBindOperator(root) { EnumOperator = EnumBindOperator.NOT };
            AddContains(notNode, new WhereFilterValue(ProductDescription, "modre"));
            new FilterBindOperator(root);

            Assert.Equal("((ProductName CONTAINS kolo OR CatalogueNumber CONTAINS AB1) AND NOT ((ProductDescription CONTAINS modre)))", root.ToText());
        }

        /// <summary>
        /// indexTo is inclusive, so 1 to 2 takes the catalogue number and the description and skips
        /// the name; the expected fragment has no LANGUAGE clause.
        /// </summary>
        [Fact]
        public void WhereOverARangeIncludesBothEnds()
        {
            FilterBindOperator root = new FilterBindOperator(null);
            FilterContainsBindOperator contains = AddContains(root, new WhereFilterValue(ProductName, "kolo"), new WhereFilterValue(CatalogueNumber, "AB1"), new WhereFilterValue(ProductDescription, "modre"));

            Assert.Equal("(CONTAINS ((ProductBase.strCatalogueNumber),'AB1') OR CONTAINS ((ProductBaseLangAttrs.strDescription),'modre'))", contains.ToDynSql(AvailConstrs(), false, 1, 2));
        }

        /// <summary>
        /// Leaves on a plain node are bound by AND without LANGUAGE clauses, and the empty OR node
        /// between them is removed. A node with no children renders an empty string rather than ().
        /// </summary>
        [Fact]
        public void PlainNodesBindLeavesByAndAndSkipEmptyChildren()
        {
            FilterBindOperator root = new FilterBindOperator(null);
            root.ChildItems.Add(new WhereFilterValue(ProductName, "kolo"));
            new FilterBindOperator(root) { EnumOperator = EnumBindOperator.OR };
            root.ChildItems.Add(new WhereFilterValue(CatalogueNumber, "AB1"));

            Assert.Equal("(CONTAINS ((ProductBaseLangAttrs.strName),'kolo') AND CONTAINS ((ProductBase.strCatalogueNumber),'AB1'))", root.ToDynSql(AvailConstrs(), false));
            Assert.Equal(string.Empty, new FilterBindOperator(null).ToDynSql(AvailConstrs(), false));
        }

        /// <summary>
        /// Names are compared lowercased for equality, so CATALOGUENUMBER matches, while
        /// Manufacturer does not match ManufacturerName and yields null.
        /// </summary>
        [Fact]
        public void ConstraintLookupIgnoresCase()
        {
            Assert.Equal("ProductBase.strCatalogueNumber", ((QueryConstraint)new WhereFilterValue(new ConstraintDef { Name = "CATALOGUENUMBER" }, "x").GetAvailConstraint(AvailConstrs())).FullTextExpression);
            Assert.Null(new WhereFilterValue(new ConstraintDef { Name = "Manufacturer" }, "x").GetAvailConstraint(AvailConstrs()));
        }

        /// <summary>
        /// ToSqlValue doubles each single quote and wraps the value in quotes. A ValueAsParameter
        /// value is written unchanged in the WHERE fragment and in the join, where the search
        /// phrase kolo does not replace it.
        /// </summary>
        [Fact]
        public void ValuesAreQuotedUnlessTheyNameAParameter()
        {
            Assert.Equal("'O''Neil ''s'", WhereFilterValue.ToSqlValue("O'Neil 's", "varchar", false));

            FilterBindOperator root = new FilterBindOperator(null);
            AddContains(root, new WhereFilterValue(ProductName, "@phrase") { ValueAsParameter = true });

            Assert.Contains("CONTAINS ((ProductBaseLangAttrs.strName),@phrase, LANGUAGE 'Czech')", root.ToDynSql(AvailConstrs(), false));
            Assert.Contains("CONTAINSTABLE(ProductBaseLangAttrs, (strName),@phrase, LANGUAGE 'Czech')", Join(root, null, "kolo"));
        }
    }
}
