/*
 * Builds a filter tree whose root holds one full-text node that searches the first command-line
 * argument in a product name and a catalogue number. It then prints the WHERE fragment and the
 * ranked join that the tree renders from the two configured constraints.
 */
using System;
using System.Collections.Generic;
using Quaretix.InShop.BusinessLayer.BusinessConfig;
using Quaretix.InShop.BusinessLayer.DynSql;

namespace FullTextExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <phrase>");
                return 1;
            }

            // Each leaf's ConstraintDef is matched to one of these entries by name, ignoring case;
            // only ProductName names a default-language table and condition.
            List<AvailableWhereConstraint> availConstrs = new List<AvailableWhereConstraint>
            {
                new QueryConstraint { Constraint = "ProductName", FullTextExpression = "ProductBaseLangAttrs.strName", DefLangTable = "DefLangAttrs", DefLangCondition = "ProductBaseLangAttrs.intIDProductBase is null" },
                new QueryConstraint { Constraint = "CatalogueNumber", FullTextExpression = "ProductBase.strCatalogueNumber" }
            };
            ConstraintDef productName = new ConstraintDef { Name = "ProductName", LangText = true };
            ConstraintDef catalogueNumber = new ConstraintDef { Name = "CatalogueNumber" };

            // A null parent makes this node the root, and AddContainsOperator links the new OR
            // node under it.
            FilterBindOperator root = new FilterBindOperator(null);
            FilterContainsBindOperator contains = root.AddContainsOperator();
            contains.ChildItems.Add(new WhereFilterValue(productName, args[0]));
            contains.ChildItems.Add(new WhereFilterValue(catalogueNumber, args[0]));

            Console.WriteLine("WHERE " + root.ToDynSql(availConstrs, false));
            // No encryption, rank and default language both requested, first result index 0,
            // default options.
            Console.WriteLine(root.ToDynSqlJoin(availConstrs, false, true, true, 0, new FulltextOptions(), args[0]));
            return 0;
        }
    }
}
