namespace ValraLin.SqlOrm.Internal.Builder
{
    using ValraLin.SqlOrm.Internal.Helpers;
    using ValraLin.SqlOrm.Internal.Models;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Generates the wrapper class for a stored procedure
    /// </summary>
    /// <seealso cref="ValraLin.SqlOrm.Internal.Builder.BaseBuilder" />
    internal class ProcedureBuilder : BaseBuilder
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ProcedureBuilder"/> class.
        /// </summary>
        /// <param name="processor">The processor.</param>
        public ProcedureBuilder(DsProcessor processor)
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
        internal override string MyPath => "Procedures";

        #endregion

        #region Methods

        /// <summary>
        /// Builds this instance.
        /// </summary>
        public void Build()
        {
            Build(ItemType.Procedure);
        }

        /// <summary>
        /// Builds the item.
        /// </summary>
        /// <param name="item">The item.</param>
        internal override void BuildItem(TableAndViewItem item)
        {
            // The shared Build pass hands over every item, so anything that is not a procedure is
            // skipped here and gets no file.
            if (item.Type != ItemType.Procedure) return;

            // ***********************
            // Setup information
            StringBuilder sqlStringParameter = new StringBuilder();
            var execParameters = string.Empty;

            // Parameters are emitted in ColumnId order, so the Execute signature and the
            // AddParameter calls follow the procedure's declared parameter order.
            foreach (var c in item.Columns.OrderBy(r => r.ColumnId))
            {
                // Column Definition
                var fields = DataConverter.SqlDataType(c, out var def);

                // Parameters
                sqlStringParameter.AppendLine($"            proc.AddParameter(\"{c.Name}\", {c.Name}); {def}");
                // A separator goes only between entries, so one parameter gives "int Id" and two
                // give "int Id, string Name"; no parameters leave Execute() empty.
                if (execParameters.Length > 0) execParameters += ", ";

                execParameters += $"{fields} {c.Name}";
            }

            // Built-In Header
            WriteGeneratedTopLines();

            // Building class Record structure
            TextBuilder.Append(@"
using ValraLin.SqlOrm;
using System;

namespace <#ModelsNameSpace#>
{
    public <#Partial#> class <#Name#> : DsProcedureBase
    {
        public static string Execute(<#Properties#>)
        {
            var proc = new <#Name#>();

            proc.Select = nameof(<#Name#>);

<#Fields#>
            return proc.ExecuteRead();
        }
     
    }
}
");
            // First Replace and Save
            BaseReplace(item, false);
            // Run after BaseReplace, which fills the shared placeholders; these two are specific
            // to procedures and must be filled before Save writes the text.
            TextBuilder.Replace("<#Properties#>", execParameters);
            TextBuilder.Replace("<#Fields#>", sqlStringParameter.ToString());

            // The file name must be set before Save, because Save writes the accumulated
            // TextBuilder content under it.
            Filename = ItemFilename(item);
            Save();
        }
        #endregion
    }
}
