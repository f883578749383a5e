/*
 * Writes one C# class per item of type Object into the "Objects" folder. BaseBuilder.Build filters
 * the items and calls BuildItem for each one. BuildItem emits one auto-property per column in
 * ColumnId order and then fills the class template.
 */
using System.Linq;
using System.Text;
using ValraLin.SqlOrm.Internal.Models;

namespace ValraLin.SqlOrm.Internal.Builder
{
    internal class ObjectBuilder :BaseBuilder
    {
        internal override string MyPath => "Objects";

        public ObjectBuilder(DsProcessor processor) : base(processor)
        {
        }

        public void Build() => Build(ItemType.Object);

        internal override void BuildItem(TableAndViewItem item)
        {
            if (item.Type != ItemType.Object)
                return;

            var properties = new StringBuilder();

            // Object items were already limited to names starting with TablePrefix, so the
            // substring is in range. For example, "tblOrder" becomes "Order". The rename is made
            // on the shared item, so the user file written after this also uses it.
            if (DsSettings.Creator.UsePrefix)
                item.Name = item.Name.Substring(DsSettings.Creator.TablePrefix.Length);

            foreach (var col in item.Columns.OrderBy(r => r.ColumnId))
            {
                // Rows with ColumnId -1 are left without a property.
                if (col.ColumnId == -1)
                    continue;

                var data = Helpers.DataConverter.SqlDataType(col, out var _);

                // For example, an int column "Age" yields "        public int Age { get; set; }".
                properties.AppendLine(Tab(2) + "public " + data + " " + col.Name + " { get; set; }");
            }

            WriteGeneratedTopLines();
            TextBuilder.Append(@"
using System;


namespace <#ModelsNameSpace#>
{
    public <#Partial#> class <#Name#>
    {
<#PROPERTIES#>
    }
}
");
            BaseReplace(item);
            // The property text is inserted after the placeholder pass, so its contents are never
            // replaced.
            TextBuilder.Replace("<#PROPERTIES#>", properties.ToString());

            Filename = ItemFilename(item);
            Save();
        }
    }
}
