namespace ValraLin.SqlOrm
{
    using System;
    using System.Data.SqlClient;
    using FrameWork;

    /// <summary>
    /// Delegate for the record create event
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
    public delegate void CreateEventHandler(object sender, EventArgs e);

    /// <summary>
    ///  Delegate for the record update event
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
    public delegate void UpdateEventHandler(object sender, EventArgs e);


    /// <summary>
    /// How items in a record are ordered
    /// </summary>
    public enum RecordOrder
    {
        /// <summary>
        /// No sorting order should be used
        /// </summary>
        None = 2,

        /// <summary>
        /// The returning record set should be ordered ascending
        /// </summary>
        Asc = 0,

        /// <summary>
        /// The returning record set should be ordered descending
        /// </summary>
        Desc = 1
    }
    
}
