namespace ValraLin.SqlOrm
{
    /// <summary>
    /// Specifies the different kinds of comparisons, for setting where clause critera on queries and updates.
    /// These values can be compared against values in fields, variables or against string, numeric and date
    /// constants.
    /// </summary>
    public enum RecordCompare
    {
        /// <summary>
        /// This field should be larger then
        /// </summary>
        Bigger = 0,

        /// <summary>
        /// This field should be larger then or equal to
        /// </summary>
        BiggerEqual = 1,

        /// <summary>
        /// This field should equal
        /// </summary>
        Equal = 2,

        /// <summary>
        /// This field is within the values randed
        /// </summary>
        In = 3,

        /// <summary>
        /// This field should be lesser then
        /// </summary>
        Lesser = 4,

        /// <summary>
        /// This field should be lesser then or equal to
        /// </summary>
        LesserEqual = 5,

        /// <summary>
        /// This field should be closely similar
        /// </summary>
        Like = 6,

        /// <summary>
        /// This field is not equal to the defined value
        /// </summary>
        NotEqual = 7,

        /// <summary>
        /// This field is not in the value range
        /// </summary>
        NotIn = 8,

        /// <summary>
        /// This field should not be closely similar
        /// </summary>
        NotLike = 9
    }

    /// <summary>
    /// Describes how the AND operators of an expression are related to the OR operators.
    /// </summary>
    public enum WhereField
    {
        /// <summary>
        /// Connect fields from this point forward using AND
        /// </summary>
        AND = 0,

        /// <summary>
        /// Connect fields from this point forward using OR
        /// </summary>
        OR = 1
    }
}
