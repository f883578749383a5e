/*
 * Represents one object listed by DsProcessor. It holds its kind, fixed at construction, its id
 * and name, and the column rows whose TableId equals the id. Name stays settable, and the builders
 * shorten it in place when prefixes are used.
 */
using System.Collections.Generic;

namespace ValraLin.SqlOrm.Internal.Models
{
    internal class TableAndViewItem
    {
        public TableAndViewItem(ItemType type)
        {
            Type = type;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public List<BaseColumn> Columns { get; set; }
        public ItemType Type { get; }
    }
}
