/*
 * Writes one C# class per item of type Object into the "Controllers" folder. BaseBuilder.Build
 * selects and filters the items, then calls BuildItem for each one. BuildItem turns each column
 * into an auto-property and fills the shared template.
 */
using System.Linq;
using System.Text;
using ValraLin.SqlOrm.Internal.Models;

namespace ValraLin.SqlOrm.Internal.Builder
{
    internal class ControllerBuilder : BaseBuilder
    {
        internal override string MyPath => "Controllers";

        public ControllerBuilder(DsProcessor processor) : base(processor)
        {
        }

        public void Build() => Build(ItemType.Object);

        internal override void BuildItem(TableAndViewItem item)
        {
            if (item.Type != ItemType.Object)
                return;

            var properties = new StringBuilder();

            // Build has already skipped Object items whose name does not start with TablePrefix,
            // so the cut stays in range. With prefix "tbl", "tblCustomer" becomes "Customer". The
            // shared item is renamed, and WriteUserItems runs after this, so it uses the shortened
            // name too.
            if (DsSettings.Creator.UsePrefix)
                item.Name = item.Name.Substring(DsSettings.Creator.TablePrefix.Length);

            // Properties follow ColumnId order, and rows with ColumnId -1 get no property.
            foreach (var col in item.Columns.OrderBy(r => r.ColumnId))
            {
                if (col.ColumnId == -1)
                    continue;

                // The trailing-comment text from the out parameter is discarded, so only the C#
                // type name is used.
                var data = Helpers.DataConverter.SqlDataType(col, out var _);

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
            // Properties go in after BaseReplace, so column text is never treated as a
            // placeholder.
            TextBuilder.Replace("<#PROPERTIES#>", properties.ToString());

            Filename = ItemFilename(item);
            Save();
        }
    }
}
