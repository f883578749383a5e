/*
 * Builds SQL WHERE and ORDER BY fragments as text while collecting their values as named
 * SqlParameters, so a base SELECT or DELETE can be narrowed without putting values into the SQL.
 * Each Where call adds one condition joined by AND or OR, and group calls wrap conditions in
 * parentheses. CommandText appends the finished fragments to a base statement, and Open on the
 * record classes copies the parameters onto the command. DsRecordListFilter adds a row limit, and
 * DsRecordFilterParameters names each parameter after its field and position.
 */
using System;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;
using ValraLin.FrameWork;
using ValraLin.FrameWork.Extensions;
using Newtonsoft.Json;

namespace ValraLin.SqlOrm
{
    public class DsRecordFilter
    {
        private DsRecordFilterParameters m_parameters;

        [JsonIgnore]
        public string Fields { get; set; }

        [JsonIgnore]
        public string WhereFullString { get; internal set; }

        public string OrderByFullString { get; internal set; }

        public bool HasOrder => !string.IsNullOrWhiteSpace(OrderByFullString);

        public bool HasWhere => !string.IsNullOrWhiteSpace(WhereFullString);

        public bool HasParameters => Parameters.Count > 0;

        public string ParameterFullString
        {
            get
            {
                if (!HasParameters)
                {
                    return string.Empty;
                }
                StringBuilder sb = new StringBuilder();
                foreach (SqlParameter sqlParameter in Parameters)
                {
                    string val = sqlParameter.Value.SafeString();
                    // Long values are cut to 197 characters plus three dots, so each shown value
                    // stays at 200 characters.
                    if (val.Length > 200)
                    {
                        val = val.Left(197) + "...";
                    }
                    sb.AppendLine(sqlParameter.ParameterName + " = " + val);
                }
                return sb.ToString();
            }
        }

        public DsRecordFilterParameters Parameters
        {
            get => m_parameters ?? (m_parameters = new DsRecordFilterParameters());
            set => m_parameters = value;
        }

        private void StartWhere(WhereField add = WhereField.AND)
        {
            if (string.IsNullOrWhiteSpace(WhereFullString))
            {
                WhereFullString = " WHERE" + Environment.NewLine;
            }
            else
            {
                if (WhereFullString.Trim().Right(1) != "(")
                {
                    WhereFullString += $"{Environment.NewLine} {add}";
                }
            }
        }

        private void StartOrder()
        {

            // Later sort fields are separated by a comma.
            if (string.IsNullOrWhiteSpace(OrderByFullString))
            {
                OrderByFullString = " ORDER BY" + Environment.NewLine;
            }
            else
            {
                OrderByFullString = OrderByFullString + " ," + Environment.NewLine;
            }
        }

        /// <summary>
        /// Fragments are joined with spaces in the order base, WHERE, ORDER BY; with neither set,
        /// the base comes back unchanged.
        /// </summary>
        public string CommandText(string select)
        {
            string s = select;
            if (HasWhere)
                s = $"{s} {WhereFullString}";
            if (HasOrder)
                s = $"{s} {OrderByFullString}";
            return s;
        }
        /// <summary>
        /// Field names are written as given, without brackets; for example, OrderBy on Name with
        /// Desc adds Name DESC.
        /// </summary>
        public void OrderBy(string fieldname, RecordOrder order = RecordOrder.Asc)
        {
            StartOrder();
            string ord = order == RecordOrder.Desc ? "DESC" : "ASC";
            OrderByFullString = OrderByFullString + "   " + fieldname + " " + ord;
        }

        public void Like(string fieldname, string value, WhereField add = WhereField.AND)
        {
            // An empty or null value adds no condition.
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            Where(fieldname, value, RecordCompare.Like, add);
        }

        public void NotLike(string fieldname, string value, WhereField add = WhereField.AND)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            Where(fieldname, value, RecordCompare.NotLike, add);
        }

        /// <summary>
        /// Replaces the whole WHERE text, including the WHERE keyword; parameters already added
        /// remain.
        /// </summary>
        public void OverWriteWhere(string where) => WhereFullString = where;

        /// <summary>
        /// Joins the group to earlier conditions with add and opens a parenthesis, so the first
        /// condition inside gets no connector. Each group start needs a matching WhereGroupEnd.
        /// </summary>
        public void WhereGroupStart(WhereField add = WhereField.AND)
        {
            StartWhere(add);
            WhereFullString += " (";
        }

        public void WhereGroupEnd() => WhereFullString += " )";

        public void Where(string fieldname, object[] values, RecordCompare comparer = RecordCompare.In, WhereField add = WhereField.AND, bool allowZero = true)
        {
            if (values == null || values.Length == 0)
            {
                return;
            }
            // IN and NOT IN put every kept value into one parameter list; for example, values 1
            // and 2 on Id become @Id_1 and @Id_2 inside a single IN list.
            if (comparer == RecordCompare.In || comparer == RecordCompare.NotIn)
            {
                string comma = "";
                foreach (object o in values)
                {
                    // With allowZero false, empty and zero values are skipped; if every value is
                    // skipped, no condition is added.
                    if (!allowZero && (string.IsNullOrEmpty(o.SafeString()) || IsZero(o)))
                        continue;
                    comma = comma.CommaAdd(Parameters.Add(fieldname, o ?? string.Empty));
                }
                WhereIn(fieldname, comma, comparer, add, allowZero);
            }
            else
            {
                // Other comparers get one condition per value inside a group, joined by add: Equal
                // with 1 and 2 under OR gives ( [Id] = @Id_1 OR [Id] = @Id_2 ).
                WhereGroupStart(add);
                foreach (object o in values)
                {
                    Where(fieldname, o, comparer, add, allowZero);
                }
                WhereGroupEnd();
            }
        }

        /// <summary>
        /// A number, a number written as text, or a flag that is zero; other text and dates are not.
        /// </summary>
        private static bool IsZero(object value) => value.SafeInt() == 0 && (value is bool || decimal.TryParse(value.SafeString(), NumberStyles.Float, CultureInfo.InvariantCulture, out _));

        private void WhereIn(string fieldname, string parameterNames, RecordCompare comparer, WhereField add, bool allowZeroOrEmpty)
        {
            // An empty name list is dropped only when zero or empty values are disallowed.
            if (!allowZeroOrEmpty && string.IsNullOrEmpty(parameterNames))
                return;
            StartWhere(add);
            string op = comparer == RecordCompare.NotIn ? "NOT IN" : "IN";
            WhereFullString = WhereFullString + $" [{fieldname}] {op} ({parameterNames})";
        }

        public void Where(string fieldname, object value, RecordCompare comparer = RecordCompare.Equal, WhereField add = WhereField.AND, bool allowZeroOrEmpty = true)
        {
            // A null value adds no condition, whatever allowZeroOrEmpty says.
            if (value == null)
            {
                return;
            }
            // When this is false, empty text and zero, as IsZero judges it, add no condition.
            if (!allowZeroOrEmpty)
            {
                if (string.IsNullOrEmpty(value.SafeString()))
                    return;
                if (IsZero(value))
                    return;
            }

            StartWhere(add);
            string comp;
            // Each comparer maps to one SQL operator; IN, NOT IN, LIKE and NOT LIKE write their
            // own text and return early.
            switch (comparer)
            {
                case RecordCompare.Bigger:
                    comp = ">";
                    break;
                case RecordCompare.BiggerEqual:
                    comp = ">=";
                    break;
                case RecordCompare.Equal:
                    comp = "=";
                    break;
                case RecordCompare.In:
                    // A single value still goes inside parentheses as a one-item list.
                    WhereFullString = WhereFullString + $" [{fieldname}] IN ({Parameters.Add(fieldname, value)})";
                    return;
                case RecordCompare.Lesser:
                    comp = "<";
                    break;
                case RecordCompare.LesserEqual:
                    comp = "<=";
                    break;
                case RecordCompare.Like:
                    // The value is wrapped in percent signs, so abc matches any text containing
                    // abc.
                    WhereFullString = WhereFullString + " [" + fieldname + "] LIKE " + Parameters.Add(fieldname, "%" + value + "%");
                    return;
                case RecordCompare.NotEqual:
                    comp = "<>";
                    break;
                case RecordCompare.NotIn:
                    WhereFullString = WhereFullString + $" [{fieldname}] NOT IN ({Parameters.Add(fieldname, value)})";
                    return;
                case RecordCompare.NotLike:
                    WhereFullString = WhereFullString + " [" + fieldname + "] NOT LIKE " + Parameters.Add(fieldname, "%" + value + "%");
                    return;
                // Any other comparer value throws NotImplementedException.
                default:
                    throw new NotImplementedException();
            }
            WhereFullString = WhereFullString + " [" + fieldname + "] " + comp + " " + Parameters.Add(fieldname, value);
        }

        /// <summary>
        /// Returns false and adds nothing when both values are equal or value1 is blank. A
        /// non-blank value2 gives an inclusive range, (field &gt;= value1 AND field &lt;= value2);
        /// otherwise value1 is matched exactly. The values are not reordered.
        /// </summary>
        public bool Where(string field, string value1, string value2, WhereField add = WhereField.AND, bool allowZeroOrEmpty = true)
        {
            if (value1 == value2)
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(value1))
            {
                return false;
            }
            if (!string.IsNullOrWhiteSpace(value2))
            {
                WhereGroupStart(add);
                // Inside the group these calls use the default AND, so both bounds apply.
                Where(field, value1, RecordCompare.BiggerEqual);
                Where(field, value2, RecordCompare.LesserEqual);
                WhereGroupEnd();
            }
            else
            {
                Where(field, value1, RecordCompare.Equal, add, allowZeroOrEmpty);
            }
            return true;
        }

        public bool Where(string field, int value1, int value2, WhereField add = WhereField.AND, bool allowZeroOrEmpty = true)
        {
            // if they're equal, we can't use the added values.
            if (value1 == value2)
            {
                return false;
            }
            // Values are swapped into ascending order when both are non-zero or zeros are allowed;
            // for example, 10 and 5 become the range 5 to 10.
            if ((value1 != 0 && value2 != 0 || allowZeroOrEmpty) && value1 > value2)
            {
                int d = value1;
                value1 = value2;
                value2 = d;
            }
            // With zeros disallowed, a zero lower value ends the call: 0 and 7 add nothing and
            // return false.
            if (value1 == 0 && !allowZeroOrEmpty)
            {
                return false;
            }
            // With zeros disallowed, a zero upper value turns the call into an exact match, so 7
            // and 0 give [f] = 7. With zeros allowed, 7 and 0 were already swapped into the range
            // 0 to 7.
            if (value2 != 0 || allowZeroOrEmpty)
            {
                WhereGroupStart(add);
                Where(field, value1, RecordCompare.BiggerEqual);
                Where(field, value2, RecordCompare.LesserEqual);
                WhereGroupEnd();
            }
            else
            {
                Where(field, value1, RecordCompare.Equal, add, allowZeroOrEmpty);
            }
            return true;
        }

        /// <summary>
        /// Two equal values, including both null, add nothing. Bounds are put in ascending order
        /// when both are set. A missing or MinValue lower bound ends the call with false, and a
        /// missing or MinValue upper bound turns the call into an exact match on value1.
        /// </summary>
        public bool Where(string field, DateTime? value1, DateTime? value2, WhereField add = WhereField.AND)
        {
            if (value1 == value2)
                return false;

            if (value1 != null && value2 != null && value1.Value > value2.Value)
            {
                DateTime d = value1.Value;
                value1 = value2.Value;
                value2 = d;
            }
            if (value1 == null || value1.Value == DateTime.MinValue)
                return false;

            if (value2 != null && value2.Value > DateTime.MinValue)
            {
                WhereGroupStart(add);
                Where(field, value1.Value, RecordCompare.BiggerEqual);
                Where(field, value2.Value, RecordCompare.LesserEqual);
                WhereGroupEnd();
            }
            else
            {
                Where(field, value1.Value, RecordCompare.Equal, add);
            }
            return true;
        }
    }

    /// <summary>
    /// Filter with a row limit for list queries; in GetWhere, a limit of 0 or less means no TOP
    /// clause.
    /// </summary>
    public class DsRecordListFilter : DsRecordFilter
    {
        public DsRecordListFilter(int maxrecords = 100000)
        {
            MaxRecords = maxrecords;
        }

        [JsonIgnore]
        public int MaxRecords { get; set; }
    }
    public class DsRecordFilterParameters : System.Collections.Generic.List<SqlParameter>
    {


        public string Add(string fieldname, object value)
        {
            // For example, adding Id to an empty list gives @Id_1, and then adding Name gives
            // @Name_2.
            string paramName = $"@{fieldname}_{Count + 1}";
            // If that name is already taken, the existing name is returned and no parameter is
            // added.
            foreach (SqlParameter item in this)
            {
                if (item.ParameterName == paramName)
                {
                    return paramName;
                }
            }
            Add(new SqlParameter(paramName, value));
            return paramName;
        }
    }
}
