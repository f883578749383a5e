/*
 * Generates, for each table item, the C# source of a record class deriving from DsRecordBase.
 * BuildItem walks the columns once in ColumnId order and fills several StringBuilders in parallel:
 * property declarations, INSERT column and value lists, UPDATE SET and WHERE parts, primary-key
 * filter lines and method parameters, command parameters, reader assignments, and field name and
 * index constants. It then appends a template with <#...#> placeholders to the inherited
 * TextBuilder. The Save section of that template takes an UPDATE branch or a null-and-return-0
 * branch, depending on whether any column can be updated. Last, it replaces the placeholders, sets
 * Filename and calls Save.
 */
namespace ValraLin.SqlOrm.Internal.Builder
{
    using ValraLin.FrameWork;
    using ValraLin.SqlOrm.Internal.Helpers;
    using ValraLin.SqlOrm.Internal.Models;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// The table generation class
    /// </summary>
    /// <seealso cref="ValraLin.SqlOrm.Internal.Builder.BaseBuilder" />
    internal class TableBuilder : BaseBuilder
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TableBuilder"/> class.
        /// </summary>
        /// <param name="processor">The processor.</param>
        public TableBuilder(DsProcessor processor)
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
        internal override string MyPath => "Tables";

        #endregion

        #region Public Methods

        /// <summary>
        /// Builds this instance.
        /// </summary>
        public void Build()
        {
            // Entry point for tables; BuildItem repeats the type check and returns early for
            // views, procedures and other items.
            Build(ItemType.Table);
        }
        #endregion
        #region Internal Methods

        /// <summary>
        /// Builds the item.
        /// </summary>
        /// <param name="item">The item.</param>
        internal override void BuildItem(TableAndViewItem item)
        {
            if (item.Type != ItemType.Table) return;

            // There is one accumulator per template placeholder, and each column appends to
            // several of them in one pass, so every list comes out in the same ColumnId order.
            StringBuilder insertFields = new StringBuilder();
            StringBuilder parameters = new StringBuilder();
            StringBuilder updates = new StringBuilder();
            StringBuilder updateWheres = new StringBuilder();
            StringBuilder fieldFields = new StringBuilder();
            var allFieldNames = string.Empty;
            StringBuilder fieldIndex = new StringBuilder();
            StringBuilder fieldRead = new StringBuilder();

            StringBuilder fieldKeys = new StringBuilder();
            StringBuilder fieldProperties = new StringBuilder();
            StringBuilder fieldPrimaryFilter = new StringBuilder();
            var execParameters = string.Empty;
            var primaryKeyName = string.Empty;
            int fieldCounter = 0;
            // Starts at -1, so the first column counts as a duplicate only if its ColumnId is
            // itself -1. After sorting, repeated ids sit next to each other, so comparing with the
            // previous id is enough to drop them.
            var currentColumn = -1;

            foreach (var c in item.Columns.OrderBy(r => r.ColumnId))
            {
                // Check for duplicates
                if (c.ColumnId == currentColumn) continue;
                currentColumn = c.ColumnId;

                // Remember the primary key column
                if (c.IsPrimaryKey)
                {
                    // This is set before the checks below, so within this pass c.Name equals
                    // primaryKeyName exactly when the current column is a key. With a composite
                    // key, each key column is matched on its own pass and so reaches the filter
                    // and WHERE lists.
                    primaryKeyName = c.Name;
                }

                // Column Definition
                var fields = DataConverter.SqlDataType(c, out var def);

                // Property Definition
                if (!string.IsNullOrWhiteSpace(c.IndexName))
                {
                    // Documentation about Constraint
                    if (c.IsPrimaryKey)
                        fieldProperties.AppendLine(Tab(2) + $"// Primary Key: [{c.IndexName}] ({c.IndexType})");
                    else
                        fieldProperties.AppendLine(Tab(2) + $"// Constraint: [{c.IndexName}] ({c.IndexType})");


                    // Only reached when the column has an index name, so an identity column
                    // without one gets no such note.
                    if (c.IsIdentity)
                        fieldProperties.AppendLine(Tab(2) + $"// Identity");
                }


                fieldProperties.AppendLine($"{Tab(2)}public {fields} {c.Name} {{ get; set; }}{def} (column:{c.ColumnId})");

                // Identity columns are left out of the INSERT lists and of the SET list below,
                // since SQL Server assigns their values.
                if (!c.IsIdentity)
                {
                    // The separator is written before each entry except the first, giving one
                    // entry per line. For columns Id (identity), Name and Age, the INSERT list is
                    // [{Field.Name}], then [{Field.Age}].
                    if (insertFields.Length > 0)
                    {
                        insertFields.AppendLine(",");
                        parameters.AppendLine(",");
                    }

                    if (updates.Length > 0)
                    {
                        // A comma is added only when a SET entry already exists and this column
                        // will add another, that is, when it is not a key; identity columns never
                        // get this far.
                        if (c.Name != primaryKeyName) updates.AppendLine(",");
                    }

                    // Doubled braces come out as single ones, so the generated interpolated string
                    // reads {Field.Name} and gets the column name at run time from the Field
                    // constants.
                    insertFields.Append($"{Tab(8)}[{{Field.{c.Name}}}]");
                    parameters.Append($"{Tab(8)}@{{Field.{c.Name}}}");
                }

                if (c.Name == primaryKeyName)
                {
                    // Each key column adds one filter line and one typed method parameter; keys Id
                    // and Code give a parameter list of the form "type Id, type Code".
                    fieldPrimaryFilter.AppendLine(Tab(3) + $"filter.Where(Field.{c.Name}, {c.Name});");
                    if (execParameters.Length > 0) execParameters += ", ";
                    execParameters += $"{fields} {c.Name}";

                    if (updateWheres.Length > 0) updateWheres.AppendLine(Tab(5) + "AND");
                    updateWheres.AppendLine(Tab(8) + $"[{{Field.{c.Name}}}] = @{{Field.{c.Name}}}");
                }
                else
                {
                    if (!c.IsIdentity) updates.Append($"{Tab(8)}[{{Field.{c.Name}}}] = @{{Field.{c.Name}}}");
                }

                // Every column gets a command parameter, key and identity ones included, because
                // the UPDATE WHERE clause refers to the key parameters.
                fieldKeys.AppendLine($"{Tab(3)}AddParameter($\"@{{Field.{c.Name}}}\", {c.Name});");
                fieldFields.AppendLine($"{Tab(3)}public const string {c.Name} = nameof({c.Name});");


                // Reads by the position in Index, which must match the column's place in the
                // Fields() list built a few lines below.
                fieldRead.AppendLine($"{Tab(3)}{c.Name} = General.{DataConverter.SqlSafeType(c)}(rd[Index.{c.Name}]);");
                fieldIndex.AppendLine($"{Tab(3)}public const int {c.Name} = {fieldCounter};");
                if (allFieldNames.Length > 0) allFieldNames += ",";
                allFieldNames += $"[{c.Name}]";
                // Only columns not skipped as duplicates increment the counter, which keeps the
                // Index constants in step with allFieldNames. For Id and Name, the list is
                // [Id],[Name] and the indexes are 0 and 1.
                fieldCounter++;

            }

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
        public override bool IsTable => true;

        #region Public Methods

        public static int Count(DsRecordFilter filter = null) => DsRecordStatic.Count<<#Name#>>(filter);

        public static int DeleteWhere(DsRecordFilter filter) => DsRecordStatic.DeleteWhere<<#Name#>>(filter);

        public static <#Name#> GetWhere(DsRecordFilter filter = null)
        {
            if (filter == null)
                filter = new DsRecordListFilter();

            filter.Fields = <#Name#>.Fields();
            return DsRecordStatic.GetWhere<<#Name#>>(filter);
        }

        public override bool Delete()
        {
            var filter = new DsRecordListFilter();
            // Setting Primary Keys
<#PRIMARYKEYFILTER#>
            return DeleteWhere(filter) > 0 && (IsNew = true);
        }
   
        public override bool Exists()
        {
            var filter = new DsRecordFilter();
            // Setting Primary Keys
<#PRIMARYKEYFILTER#>
            return Count(filter) > 0;
        }

        public static <#Name#> Get(<#PRIMARYKEYPROPERTIES#>) 
        {
            var filter = new DsRecordFilter();
            // Setting Primary Keys
<#PRIMARYKEYFILTER#>
            return GetWhere(filter);
        }

        public static int Delete(<#PRIMARYKEYPROPERTIES#>)
        {
            var filter = new DsRecordFilter();
            // Setting Primary Keys
<#PRIMARYKEYFILTER#>
            return DeleteWhere(filter);
        }

        #endregion

        #region Save Record
        public override int Save()
        {
            BeforeRecordSave();
            try
            {
                Select = IsNew
                    ? $@<#QT#>INSERT INTO[{ TableName}] 
                            (
<#INSERTFIELDS#>
                            )
                        VALUES
                            (
<#INSERTVALUES#>
                            )<#QT#>
");
            // When no column qualifies for SET, meaning every column is a key or an identity, an
            // existing record has nothing to update, so Save returns 0 without a statement.
            if (updates.Length == 0)
            {
                // Completes the IsNew ternary with null for existing records and emits an early
                // return, so the generated Save does not open a connection in that case.
                TextBuilder.AppendLine("                    : null;");
                TextBuilder.AppendLine("                if (!IsNew) return 0; // No fields available to be updated");
            }
            else
            {
                // Otherwise the ternary's else branch is the UPDATE statement, whose SET list and
                // key WHERE clause are filled in below.
                TextBuilder.AppendLine(@"                    : $@<#QT#>UPDATE [{TableName}]
                            SET
<#UPDATE#>
                            WHERE
<#UPDATEWHERE#>
                            <#QT#>;");
            }

            // Appended after either branch. Open, the parameter setup and base.Save run inside the
            // try, and Close runs in the finally block even when base.Save throws.
            TextBuilder.Append(@"
                Open();
<#COMMANDPARAMETERS#>
                return base.Save();
            }
            catch (Exception ex)
            {
                Exception = ex;
                throw;
            }
            finally
            {
                Close();
            }
        }
        #endregion
        #region Fields

        #region Reading
        public override void SafeRead(SqlDataReader rd)
        { 
            BeforeRecordRead();
<#SAFEREAD#>
            IsNew = false;
            AfterRecordRead();
        }
        #endregion
        #region Properties

<#PROPERTIES#>
        #endregion
        #region Field Names

        public static string Fields()
        {
            return <#FieldSelect#>;            
        }

        public class Field
        { 
<#FIELDS#>
        }
        #endregion
        #region Field Index
        public class Index
        { 
<#INDEX#>
        }

        #endregion

        #endregion
    }
}
");
            // First Replace and Save
            BaseReplace(item, false);
            // StringBuilder.Replace changes every occurrence, so this one filter block fills all
            // four generated methods that set primary keys.
            TextBuilder.Replace("<#PRIMARYKEYFILTER#>", fieldPrimaryFilter.ToString());
            TextBuilder.Replace("<#PRIMARYKEYPROPERTIES#>", execParameters);
            TextBuilder.Replace("<#COMMANDPARAMETERS#>", fieldKeys.ToString());
            TextBuilder.Replace("<#INSERTFIELDS#>", insertFields.ToString());
            TextBuilder.Replace("<#INSERTVALUES#>", parameters.ToString());
            TextBuilder.Replace("<#UPDATE#>", updates.ToString());
            TextBuilder.Replace("<#UPDATEWHERE#>", updateWheres.ToString());
            // allFieldNames, such as [Id],[Name], becomes the return value of Fields(), which
            // GetWhere assigns to filter.Fields.
            TextBuilder.Replace("<#FieldSelect#>", General.DQuoted(allFieldNames));
            TextBuilder.Replace("<#SAFEREAD#>", fieldRead.ToString());
            TextBuilder.Replace("<#PROPERTIES#>", fieldProperties.ToString());
            TextBuilder.Replace("<#FIELDS#>", fieldFields.ToString());
            TextBuilder.Replace("<#INDEX#>", fieldIndex.ToString());

            Filename = ItemFilename(item);
            Save();
        }
        #endregion
    }
}
