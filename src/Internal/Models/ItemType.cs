namespace ValraLin.SqlOrm.Internal.Models
{
    /// <summary>
    /// The kind of database item to generate code for
    /// </summary>
    internal enum ItemType
    {
        /// <summary>
        /// The table
        /// </summary>
        Table,
        /// <summary>
        /// The view
        /// </summary>
        View,
        /// <summary>
        /// The procedure
        /// </summary>
        Procedure,
        /// <summary>
        /// Any other database object
        /// </summary>
        Object
    }
}
