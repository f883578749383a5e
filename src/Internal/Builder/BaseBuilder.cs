using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ValraLin.FrameWork;
using ValraLin.SqlOrm.Internal.Models;

namespace ValraLin.SqlOrm.Internal.Builder
{
    internal class BaseBuilder
    {
        private List<TableAndViewItem> Items { get; set; }
        internal string Filename { get; set; }
        internal virtual string MyPath => "Base";
        internal string GeneratedPath => Path.Combine(DsSettings.Creator.DestinationPath, $"{DsSettings.Creator.ModelsNamespacePart}.gen", MyPath);
        internal string UserPath => Path.Combine(DsSettings.Creator.DestinationPath, $"{DsSettings.Creator.ModelsNamespacePart}", MyPath);
        internal string ItemFilename(TableAndViewItem item) => Path.Combine(GeneratedPath, item.Name + ".g.cs");
        internal string ListItemFilename(TableAndViewItem item) => Path.Combine(GeneratedPath, item.Name + DsSettings.Creator.ListSuffix + ".g.cs");
        internal string ItemUserFilename(TableAndViewItem item) => Path.Combine(UserPath, item.Name + ".cs");
        internal string ListItemUserFilename(TableAndViewItem item) => Path.Combine(UserPath, item.Name + DsSettings.Creator.ListSuffix + ".cs");
        internal string Tab(int count = 1) => new string(' ', count * 4);

        internal DsProcessor Processor { get; set; }
        internal StringBuilder TextBuilder = new StringBuilder();

        internal BaseBuilder(DsProcessor processor)
        {
            Processor = processor;
            Directory.CreateDirectory(GeneratedPath);

            if (DsSettings.Creator.GeneratePartialUserClasses)
            {
                Directory.CreateDirectory(UserPath);
            }
        }

        protected void Build(ItemType itemType)
        {
            Items = Processor.TablesAndViews.Where(x => x.Type == itemType && !DsSettings.Creator.IgnoreItems.Any(name => FrameWork.General.EqualCi(name, x.Name))).ToList();
            Clean();
            foreach (var item in Items)
            {
                if (DsSettings.Creator.UsePrefix)
                {
                    if (item.Type == ItemType.Object && !item.Name.StartsWith(DsSettings.Creator.TablePrefix))
                        continue;

                    if (item.Type == ItemType.Table && !item.Name.StartsWith(DsSettings.Creator.TablePrefix))
                        continue;

                    if (item.Type == ItemType.View && !item.Name.StartsWith(DsSettings.Creator.ViewPrefix))
                        continue;

                    if (item.Type == ItemType.Procedure && !item.Name.StartsWith(DsSettings.Creator.StoredProcedurePrefix))
                        continue;
                }

                BuildList(item);
                BuildItem(item);
                WriteUserItems(item);
            }
        }

        private void BuildList(TableAndViewItem item)
        {
            switch (item.Type)
            {
                case ItemType.Table:
                case ItemType.View:
                    break;

                default:
                    return;
            }

            WriteGeneratedTopLines();
            TextBuilder.Append(@"
using ValraLin.SqlOrm;

namespace <#ModelsNameSpace#>
{
    public <#Partial#> class <#Name#><#List#> : DsRecordListBase<<#Name#>>
    {
        public override string TableName => nameof(<#Name#>);

        public static <#Name#><#List#> GetWhere(DsRecordListFilter filter) 
        {
            if (filter == null)
                filter = new DsRecordListFilter();

            filter.Fields = <#Name#>.Fields();
            return DsRecordStatic.GetWhere<<#Name#><#List#>, <#Name#>>(filter);
        }
                                        
    }
}
");
            BaseReplace(item, true);

            Filename = ListItemFilename(item);
            Save();
        }

        internal virtual void BuildItem(TableAndViewItem item)
        {
        }

        private void WriteUserItems(TableAndViewItem item)
        {
            if (!DsSettings.Creator.GeneratePartialUserClasses)
                return;

            WriteUserItem(item);

            switch (item.Type)
            {
                case ItemType.Table:
                case ItemType.View:
                    break;

                default:
                    return;
            }
            WriteUserItem(item, true);
        }

        private void WriteUserItem(TableAndViewItem item, bool isList = false)
        {
            Filename = isList ? ListItemUserFilename(item) : ItemUserFilename(item);

            if (File.Exists(Filename))
                return;

            WriteUserTopLines();
            TextBuilder.Append(@"
namespace <#ModelsNameSpace#>
{
    public partial class <#Name#><#List#>
    {
    }
}
");
            BaseReplace(item, isList);

            Save();
        }

        internal void WriteGeneratedTopLines()
        {
            WriteTopLines(true);
        }

        internal void WriteUserTopLines()
        {
            WriteTopLines(false);
        }
        

        private void WriteTopLines(bool generated)
        {
            TextBuilder.Clear();
            TextBuilder.AppendLine("// ----------------------------------------------------------");
            TextBuilder.AppendLine("// ValraLin ORM Generator");
            TextBuilder.AppendLine($"// (c)2008-{System.DateTime.Now.Year} ValraLin - https://www.ormgenerator.example");
            TextBuilder.AppendLine("// ----------------------------------------------------------");
            if (generated)
            {
                TextBuilder.AppendLine("// <auto-generated /> with ValraLin ORM Generator v"+ DsSettings.Version);
                TextBuilder.AppendLine("// All modifications to this file will be overwritten!");
            }
            else
            {
                TextBuilder.AppendLine("// Generated with ValraLin ORM Generator v" + DsSettings.Version);
            }

            TextBuilder.AppendLine("// ----------------------------------------------------------");

            if (DsSettings.Creator.UseResharperSuppression)
            {
                TextBuilder.AppendLine("// ReSharper disable CheckNamespace");
                TextBuilder.AppendLine("// ReSharper disable InconsistentNaming");
                TextBuilder.AppendLine("// ReSharper disable UnusedMember.Global");
                TextBuilder.AppendLine("// ----------------------------------------------------------");
            }
        }

        internal void BaseReplace(TableAndViewItem item, bool isList = false)
        {
            TextBuilder.Replace("<#ModelsNameSpace#>", Processor.ModelsNameSpace + "." + MyPath);
            TextBuilder.Replace("<#Name#>", item.Name);
            TextBuilder.Replace("<#QT#>", "\"");
            TextBuilder.Replace("<#List#>", isList ? DsSettings.Creator.ListSuffix : string.Empty);
            TextBuilder.Replace("<#Partial#> ", DsSettings.Creator.GeneratePartialUserClasses ? "partial " : string.Empty);
        }

        internal void Save()
        {
            Log.Information(File.Exists(Filename) ? Tab() + "Updated: " + Filename : Tab() + "Created: " + Filename);
            File.WriteAllText(Filename, TextBuilder.ToString());
        }

        private void Clean()
        {
            if (!DsSettings.Creator.CleanBeforeBuild)
                return;

            var files = Directory.EnumerateFiles(GeneratedPath);
            foreach (var file in files)
            {
                if (Items.Any(item => FrameWork.General.EqualCi(file, ItemFilename(item)) || FrameWork.General.EqualCi(file, ListItemFilename(item))))
                    continue;

                Log.Information(Tab() + "Deleted: " + file);
                File.Delete(file);
            }
        }
    }
}
