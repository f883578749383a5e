using System;
using System.Collections.Generic;
using System.Linq;
using Example.Models.Objects;
using Example.Models.Procedures;
using Example.Models.Tables;
using Example.Models.Views;
using ValraLin.SqlOrm;
using Xunit;

namespace ValraLin.SqlOrm.Tests
{
    /// <summary>
    /// The runtime jobs through the committed example/Models.gen classes, against the stand-in.
    /// </summary>
    public class RuntimeTests : IDisposable
    {
        public RuntimeTests()
        {
            DsSettings.Creator = StandIn.Settings(StandIn.ExampleFolder);
            // An empty filter matches every row, so these calls clear both tables.
            T_PersonGroup.DeleteWhere(new DsRecordFilter());
            T_Person.DeleteWhere(new DsRecordFilter());
        }

        public void Dispose() => DsSettings.Creator = null;

        /// <summary>
        /// The remaining fields get fixed values: a new Code, a rating of 2.5 and a two-byte photo.
        /// </summary>
        private static T_Person Insert(string name, int visits, bool active, DateTime born, decimal balance) =>
            Insert(new T_Person { Name = name, Visits = visits, Active = active, Code = Guid.NewGuid(), Born = born, Balance = balance, Rating = 2.5, Photo = new byte[] { 7, 8 } });

        /// <summary>
        /// Saves a new record and reads it back by name, the database having given its Id.
        /// </summary>
        private static T_Person Insert(T_Person person)
        {
            // On a new record, Update inserts it and returns the affected row count, 1.
            Assert.Equal(1, person.Update());
            var filter = new DsRecordFilter();
            filter.Where(T_Person.Field.Name, person.Name);
            return T_Person.GetWhere(filter);
        }

        [Fact]
        public void RecordsInsertReadUpdateAndDelete()
        {
            int created = 0, updated = 0;
            // 5000000000 does not fit in an Int32, so this checks that Visits keeps its full long
            // value.
            var fresh = new T_Person { Name = "Ann", Visits = 5000000000, Active = true, Code = Guid.NewGuid(), Born = new DateTime(1990, 5, 1, 8, 30, 0), Balance = 12.5m, Rating = 4.1, Photo = new byte[] { 1, 2, 3 } };
            fresh.Created += (sender, e) => created++;
            var id = Insert(fresh).Id;
            var bob = Insert(new T_Person { Name = "Bob", Visits = 7, Code = Guid.NewGuid(), Born = new DateTime(1975, 1, 1), Balance = 1m });
            // Bob was saved without a Photo, and it reads back as null.
            Assert.Null(T_Person.Get(bob.Id).Photo);

            var ann = T_Person.Get(id);
            Assert.Equal(("Ann", 5000000000L, true, fresh.Code, new DateTime(1990, 5, 1, 8, 30, 0), 12.5m, 4.1, false),
                (ann.Name, ann.Visits, ann.Active, ann.Code, ann.Born, ann.Balance, ann.Rating, ann.IsNew));
            Assert.Equal(new byte[] { 1, 2, 3 }, ann.Photo);
            // Created fired once, for the insert, and the object saved is no longer marked new.
            Assert.Equal((1, false), (created, fresh.IsNew));

            ann.Updated += (sender, e) => updated++;
            ann.Name = "Anna";
            Assert.Equal(1, ann.Update());
            // Updating an existing record fires Updated and changes the row in place. The count
            // stays at 2.
            Assert.Equal((1, "Anna", 2), (updated, T_Person.Get(id).Name, T_Person.Count()));
            // After the update, ToString of the record contains the UPDATE statement for its
            // table.
            Assert.Contains("UPDATE [T_Person]", ann.ToString());
            Assert.True(ann.Exists());
            var active = new DsRecordFilter();
            active.Where(T_Person.Field.Active, true);
            Assert.Equal(1, T_Person.Count(active));

            Assert.True(ann.Delete());
            Assert.True(ann.IsNew);
            Assert.False(ann.Exists());
            // The static Delete by Id returns the number of rows it removed.
            Assert.Equal(1, T_Person.Delete(bob.Id));
            Assert.Equal(0, T_Person.Count());
        }

        [Fact]
        public void KeyOnlyRecordInsertsOnceAndThenHasNothingToUpdate()
        {
            var link = new T_PersonGroup { PersonId = 4, GroupId = 2 };

            Assert.Equal(1, link.Update());
            // Every field of T_PersonGroup is part of its key, so once the row is saved Update
            // finds nothing to change and returns 0. Save on a copy marked not new gives 0 as
            // well.
            Assert.Equal(0, link.Update());
            Assert.Equal(0, new T_PersonGroup { PersonId = 4, GroupId = 2, IsNew = false }.Save());

            Assert.Equal((4, 2), (T_PersonGroup.Get(4, 2).PersonId, T_PersonGroup.Get(4, 2).GroupId));
            Assert.Equal(1, T_PersonGroup.Count());
        }

        [Fact]
        public void WithoutConnectionStringNamesTheSettingsFile()
        {
            DsSettings.Creator = new DsCreatorSettings { DestinationPath = "project" };

            // With no connection string set, a database call throws, and the message names the
            // settings file.
            var error = Assert.Throws<EntryPointNotFoundException>(() => T_Person.Count());

            Assert.Contains(DsConstants.ConfigFile, error.Message);
        }

        [Fact]
        public void ListsHonourMaxRecordsAndOrderAndSaveEveryItem()
        {
            Insert("Ann", 1, true, new DateTime(1990, 1, 1), 1m);
            Insert("Cid", 2, true, new DateTime(1991, 1, 1), 2m);
            Insert("Bob", 3, true, new DateTime(1992, 1, 1), 3m);
            // DsRecordListFilter(1) limits the result to one row, and with the descending order by
            // name that row is Cid. Below, 0 sets no limit and all 3 rows come back.
            var last = new DsRecordListFilter(1);
            last.OrderBy(T_Person.Field.Name, RecordOrder.Desc);

            Assert.Equal(new[] { "Cid" }, T_PersonList.GetWhere(last).Select(p => p.Name));

            var all = T_PersonList.GetWhere(new DsRecordListFilter(0));
            Assert.Equal(3, all.Count);
            all.ForEach(p => p.Visits *= 10);
            // The list Update saves each changed item and returns the total number of rows, 3.
            Assert.Equal(3, all.Update());
            Assert.Equal(new long[] { 10, 20, 30 }, T_PersonList.GetWhere(new DsRecordListFilter(0)).Select(p => p.Visits).OrderBy(v => v));
        }

        [Fact]
        public void FiltersSelectTheMatchingRows()
        {
            Insert("Ann", 14, true, new DateTime(1990, 5, 1), 12.5m);
            Insert("Bob", 17, false, new DateTime(1975, 1, 1), 200m);
            Insert("Dan", 14, false, new DateTime(1985, 1, 1), 5m);
            var filter = new DsRecordListFilter();
            // Top-level conditions join with AND, and the group holds an OR. Ann passes every
            // condition. Dan fails the group, being inactive with a balance of 5. Bob has no n in
            // his name and was born before 1980.
            filter.Like(T_Person.Field.Name, "n");
            filter.Where(T_Person.Field.Visits, new object[] { 14, 17 });
            filter.Where(T_Person.Field.Born, new DateTime(1980, 1, 1), new DateTime(1999, 12, 31));
            filter.WhereGroupStart();
            filter.Where(T_Person.Field.Active, true);
            filter.Where(T_Person.Field.Balance, 100m, RecordCompare.Bigger, WhereField.OR);
            filter.WhereGroupEnd();

            Assert.Equal(new[] { "Ann" }, T_PersonList.GetWhere(filter).Select(p => p.Name));

            var others = new DsRecordListFilter();
            others.NotLike(T_Person.Field.Name, "an");
            // NotLike "an" removes Ann and Dan. GetWhere(null) reads every row so that the lowest
            // Id can be excluded too, and Bob is what remains.
            others.Where(T_Person.Field.Id, new object[] { T_PersonList.GetWhere(null).Min(p => p.Id) }, RecordCompare.NotIn);
            Assert.Equal(new[] { "Bob" }, T_PersonList.GetWhere(others).Select(p => p.Name));
        }

        [Fact]
        public void EmptyLikeReturnsTheUnfilteredRows()
        {
            Insert("Ann", 1, true, new DateTime(1990, 1, 1), 1m);
            Insert("Bob", 2, true, new DateTime(1991, 1, 1), 2m);
            var filter = new DsRecordListFilter();
            // An empty Like adds no condition, so both rows come back.
            filter.Like(T_Person.Field.Name, "");

            Assert.Equal(new[] { "Ann", "Bob" }, T_PersonList.GetWhere(filter).Select(p => p.Name).OrderBy(n => n));
        }

        [Fact]
        public void ViewsReadRowsThroughTheView()
        {
            var ann = Insert("Ann", 1, true, new DateTime(1990, 5, 1), 12.5m);
            Insert("Bob", 2, false, new DateTime(1991, 1, 1), 2m);
            var filter = new DsRecordFilter();
            // The view exposes Id, so it is filtered by the same Id that the table gave Ann.
            filter.Where(V_Person.Field.Id, ann.Id);

            var row = V_Person.GetWhere(filter);

            Assert.Equal(("Ann", new DateTime(1990, 5, 1), 12.5m), (row.Name, row.Born, row.Balance));
            Assert.Equal(new[] { "Ann" }, V_PersonList.GetWhere(null).Select(p => p.Name));
        }

        [Fact]
        public void ProcedureReturnsTheValueItComputes()
        {
            Insert("Ann", 1, true, new DateTime(1990, 1, 1), 1m);
            Insert("Bob", 2, true, new DateTime(1991, 1, 1), 2m);
            Insert("Bea", 3, true, new DateTime(1992, 1, 1), 3m);

            // The procedure's result comes back as a string, and a null pattern gives "0".
            Assert.Equal("14", P_PersonScore.Execute("B%", 7));
            Assert.Equal("0", P_PersonScore.Execute(null, 7));
        }

        [Fact]
        public void TableValuedParameterReachesTheProcedureAsRows()
        {
            var persons = new List<Person>
            {
                new Person { Id = 1, Name = "Cy", Born = new DateTime(2000, 1, 1), Balance = 10.5m, Photo = new byte[] { 1 } },
                new Person { Id = 2, Name = "Di", Born = new DateTime(2001, 1, 1), Balance = 5.25m },
                new Person { Id = 3, Name = "Ed", Born = new DateTime(2002, 1, 1), Balance = 1m }
            };

            // ConvertToDataTable turns the Person list into a DataTable, which is sent as rows.
            // The expected total is 10.5 + 5.25 + 1 = 16.75.
            Assert.Equal("3 persons, balance 16.75", P_PersonTotal.Execute(DsRecordStatic.ConvertToDataTable(persons)));
        }
    }
}
