/*
 * Checks the SQL text and the parameter values that DsRecordFilter builds. Sql joins the output
 * lines with | so each expected string fits on one line, and Values lists the parameter values in
 * the order they were added. Every value goes out as a parameter named after its field plus a
 * running counter. Conditions that turn out empty add no SQL and use up no counter number.
 */
using System;
using System.Linq;
using ValraLin.SqlOrm;
using Xunit;

namespace ValraLin.SqlOrm.Tests
{
    public class FilterTests
    {
        private static string Sql(DsRecordFilter filter) => filter.CommandText("SELECT * FROM [T]").Replace(Environment.NewLine, "|");

        private static object[] Values(DsRecordFilter filter) => filter.Parameters.Select(p => p.Value).ToArray();

        [Fact]
        public void ComparersJoinWithAndAndSendValuesAsParameters()
        {
            var filter = new DsRecordFilter();
            filter.Where("Id", 5);
            filter.Where("A", 1, RecordCompare.Bigger);
            filter.Where("B", 2, RecordCompare.BiggerEqual);
            filter.Where("C", 3, RecordCompare.Lesser);
            filter.Where("D", 4, RecordCompare.LesserEqual);
            // The quote in x'y stays inside the parameter value and never reaches the SQL text.
            filter.Where("E", "x'y", RecordCompare.NotEqual);
            // A null value adds no condition, even with the default last argument.
            filter.Where("F", null);
            // With the last argument false, the zero is dropped as empty, but the string and date
            // below are kept, so H gets number 7.
            filter.Where("G", 0, RecordCompare.Equal, WhereField.AND, false);
            filter.Where("H", "abc", RecordCompare.Equal, WhereField.AND, false);
            filter.Where("I", new DateTime(2000, 1, 1), RecordCompare.Equal, WhereField.AND, false);

            Assert.Equal("SELECT * FROM [T]  WHERE| [Id] = @Id_1| AND [A] > @A_2| AND [B] >= @B_3| AND [C] < @C_4| AND [D] <= @D_5| AND [E] <> @E_6| AND [H] = @H_7| AND [I] = @I_8", Sql(filter));
            Assert.Equal(new object[] { 5, 1, 2, 3, 4, "x'y", "abc", new DateTime(2000, 1, 1) }, Values(filter));
        }

        [Fact]
        public void LikeAndInListsUseParameters()
        {
            var filter = new DsRecordFilter();
            // Like wraps the value in % on both sides, so "an" is sent as "%an%". An empty or null
            // pattern, as on the lines below, adds nothing.
            filter.Like("Name", "an");
            filter.Like("Name", "");
            filter.NotLike("City", "do");
            filter.NotLike("City", null);
            filter.Where("Id", new object[] { 1, 2 });
            // WhereField.OR puts OR in front of this condition instead of AND.
            filter.Where("Id", new object[] { 3 }, RecordCompare.NotIn, WhereField.OR);
            // An empty list adds no IN clause.
            filter.Where("Id", new object[0]);
            // With the last argument false, the 0 is dropped from the list and only @Id_6 remains.
            filter.Where("Id", new object[] { 0, 6 }, RecordCompare.In, WhereField.AND, false);

            Assert.Equal("SELECT * FROM [T]  WHERE| [Name] LIKE @Name_1| AND [City] NOT LIKE @City_2| AND [Id] IN (@Id_3,@Id_4)| OR [Id] NOT IN (@Id_5)| AND [Id] IN (@Id_6)", Sql(filter));
            Assert.Equal(new object[] { "%an%", "%do%", 1, 2, 3, 6 }, Values(filter));
        }

        [Fact]
        public void RangesBecomeGroupsOrSingleComparisons()
        {
            var filter = new DsRecordFilter();
            Assert.True(filter.Where("Code", "a", "m"));
            // Bounds given high first are swapped: 60, 18 becomes >= 18 and <= 60, and the
            // parameter values are 18 then 60.
            Assert.True(filter.Where("Age", 60, 18));
            Assert.True(filter.Where("Born", new DateTime(2001, 1, 1), new DateTime(2000, 1, 1), WhereField.OR));
            // An empty upper bound turns the range into one equality on the other bound.
            Assert.True(filter.Where("Name", "Ann", ""));
            // Equal bounds and, below, a null bound add nothing and return false.
            Assert.False(filter.Where("Size", 7, 7));
            Assert.False(filter.Where("Day", null, new DateTime(2000, 1, 1)));
            // Unlike the zero dropped above, a 0 bound still gives a full range.
            Assert.True(filter.Where("Level", 5, 0));

            Assert.Equal("SELECT * FROM [T]  WHERE| ( [Code] >= @Code_1| AND [Code] <= @Code_2 )| AND ( [Age] >= @Age_3| AND [Age] <= @Age_4 )| OR ( [Born] >= @Born_5| AND [Born] <= @Born_6 )| AND [Name] = @Name_7| AND ( [Level] >= @Level_8| AND [Level] <= @Level_9 )", Sql(filter));
            Assert.Equal(new object[] { "a", "m", 18, 60, new DateTime(2000, 1, 1), new DateTime(2001, 1, 1), "Ann", 0, 5 }, Values(filter));
        }

        [Fact]
        public void GroupsOrderAndOverwrite()
        {
            var filter = new DsRecordFilter();
            filter.Where("Active", true);
            // The conditions between WhereGroupStart and WhereGroupEnd are put in parentheses. The
            // group as a whole joins with AND, and the OR stays inside it.
            filter.WhereGroupStart();
            filter.Where("A", 1);
            filter.Where("B", 2, RecordCompare.Equal, WhereField.OR);
            filter.WhereGroupEnd();
            filter.OrderBy("Name");
            filter.OrderBy("Id", RecordOrder.Desc);

            Assert.Equal("SELECT * FROM [T]  WHERE| [Active] = @Active_1| AND ( [A] = @A_2| OR [B] = @B_3 )  ORDER BY|   Name ASC ,|   Id DESC", Sql(filter));
            // ParameterFullString lists each parameter as "name = value", each followed by a
            // newline.
            Assert.Equal($"@Active_1 = True{Environment.NewLine}@A_2 = 1{Environment.NewLine}@B_3 = 2{Environment.NewLine}", filter.ParameterFullString);

            // OverWriteWhere replaces the whole WHERE text, and the ORDER BY part is kept.
            filter.OverWriteWhere(" WHERE [Id] = 1");
            Assert.Equal("SELECT * FROM [T]  WHERE [Id] = 1  ORDER BY|   Name ASC ,|   Id DESC", Sql(filter));
        }
    }
}
