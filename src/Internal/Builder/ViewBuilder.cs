/*
 * Generates a read-only record class for each view item. The class derives from DsRecordBase and
 * offers GetWhere, SafeRead, one property per column, Fields() and nested Field and Index
 * constants, but no save, delete or count members. BuildItem appends the template to TextBuilder
 * first. It then walks the columns in ColumnId order, building reader assignments, properties,
 * name and index constants and the SELECT list, and finally replaces the placeholders and saves
 * the file.
 */
namespace ValraLin.SqlOrm.Internal.Builder
{
    using ValraLin.FrameWork;
    using ValraLin.SqlOrm.Internal.Helpers;
    using ValraLin.SqlOrm.Internal.Models;
    using System.Linq;
    using System.Text;
    /// <summary>
    /// Generates the read-only record class for a view
    /// </summary>
    /// <seealso cref="ValraLin.SqlOrm.Internal.Builder.BaseBuilder" />
    internal class ViewBuilder : BaseBuilder
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ViewBuilder"/> class.
        /// </summary>
        /// <param name="processor">The processor.</param>
        public ViewBuilder(DsProcessor processor)
            : base(processor)
        {
            // Nothing to construct
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets my path.
        /// </summary>
        /// <value>
        /// My path.
        /// </value>
        internal override string MyPath => "Views";

        #endregion
        #region Public Methods

        /// <summary>
        /// Builds this instance.
        /// </summary>
        public void Build()
        {
            Build(ItemType.View);
        }
        #endregion
        #region Internal Methods

        /// <summary>
        /// Builds the item.
        /// </summary>
        /// <param name="item">The item.</param>
        internal override void BuildItem(TableAndViewItem item)
        {
            // Returns early for anything but a view, so tables and procedures passed in here
            // produce no file.
            if (item.Type != ItemType.View) return;

            // Built-In Header
            WriteGeneratedTopLines();

            // Building class Record structure
            TextBuilder.Append(@"
using ValraLin.FrameWork;
using ValraLin.SqlOrm;
using System;
using System.Data.SqlClient;

namespace <#ModelsNameSpace#>
{
    public <#Partial#> class <#Name#> : DsRecordBase
    {
        public override string TableName => <#QT#><#Name#><#QT#>;

        #region Public Methods

        public static <#Name#> GetWhere(DsRecordFilter filter = null) 
        {
            if (filter == null)
                filter = new DsRecordListFilter();

            filter.Fields = <#Name#>.Fields();
            return DsRecordStatic.GetWhere<<#Name#>>(filter);
        }

        #endregion

        #region Fields

        #region Reading

        public override void SafeRead(SqlDataReader rd)
        { 
            BeforeRecordRead();
<#SafeRead#>
            IsNew = false;
            AfterRecordRead();
        }
        #endregion

        #region Properties

<#Properties#>

        public static string Fields()
        {
            return <#FieldSelect#>;            
        }

        public class Field
        { 
<#Fields#>
        }

        public class Index
        { 
<#Index#>
        }
        #endregion

        #endregion
    }
}
");

            // The template is already in TextBuilder; these accumulators fill its placeholders
            // only at the end, so appending the template before the loop changes nothing.
            StringBuilder fieldNames = new StringBuilder();
            var totalFields = string.Empty;
            StringBuilder properties = new StringBuilder();
            StringBuilder fieldRead = new StringBuilder();
            StringBuilder fieldIndex = new StringBuilder();
            int fieldCounter = 0;

            foreach (var c in item.Columns.OrderBy(r => r.ColumnId))
            {
                // Column Definition
                var fields = DataConverter.SqlDataType(c, out var def);

                // Properties
                fieldRead.AppendLine($"            {c.Name} = General.{DataConverter.SqlSafeType(c)}(rd[Index.{c.Name}]);");
                // def follows the accessor block directly; unlike the table builder, no column id
                // is added to the line.
                properties.AppendLine($"        public {fields} {c.Name} {{ get; set; }}{def}");

                // Fields
                fieldNames.AppendLine($"            public const string {c.Name} = \"{c.Name}\";");
                // The index is the column's position in totalFields, which Fields() returns as the
                // SELECT list, so rd[Index.X] in SafeRead reads the matching ordinal. For columns
                // A and B, the list is [A],[B] and the indexes are 0 and 1.
                fieldIndex.AppendLine($"            public const int {c.Name} = {fieldCounter};");

                // Field Formatting
                if (totalFields.Length > 0) totalFields += ",";
                totalFields += $"[{c.Name}]";

                fieldCounter++;
            }

            // First Replace and Save
            BaseReplace(item, false);

            // The tokens must match the template exactly, for example <#SafeRead#> here against
            // <#SAFEREAD#> in the table template; a token that does not match stays in the output
            // unchanged.
            TextBuilder.Replace("<#SafeRead#>", fieldRead.ToString());
            TextBuilder.Replace("<#Properties#>", properties.ToString());
            TextBuilder.Replace("<#FieldSelect#>", General.DQuoted(totalFields));
            TextBuilder.Replace("<#Fields#>", fieldNames.ToString());
            TextBuilder.Replace("<#Index#>", fieldIndex.ToString());

            Filename = ItemFilename(item);
            Save();
        }
        #endregion
    }
}
