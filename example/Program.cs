/*
 * Creates a database from schema.sql, has the library generate classes from it, and then prints
 * what a fixed series of calls on those classes returns. Main loads the settings first, because
 * both the connection string and the folder of generated files come from DsSettings.Creator. It
 * then runs the script, calls DsCreator.Build, lists the generated files and only then calls
 * UseGeneratedClasses. Inside UseGeneratedClasses, later steps read rows that earlier steps
 * inserted, changed or deleted, so the printed numbers depend on the order of the steps.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example.Models.Objects;
using Example.Models.Procedures;
using Example.Models.Tables;
using Example.Models.Views;
using ValraLin.SqlOrm;

namespace Example
{
    /// <summary>
    /// Does the caller's part: creates the example database, generates the classes for it into
    /// Models.gen/ and then uses them.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Settings and schema.sql are both looked up in the working directory, so the program
            // has to be started from the folder holding schema.sql, or reading it throws.
            var projectPath = Directory.GetCurrentDirectory();
            DsSettings.Load(projectPath);

            var script = File.ReadAllText(Path.Combine(projectPath, "schema.sql"));
            using (var connection = new SqlConnection(DsSettings.Creator.ConnectionString))
            {
                connection.Open();
                // GO is a batch separator of client tools, not a T-SQL statement, so the script is
                // cut at lines holding only GO (any case, surrounding blanks allowed) and each
                // non-blank piece runs as its own command; Multiline lets ^ and $ match at every
                // line, so "CREATE TABLE ...", a GO line and "CREATE VIEW ..." become two
                // commands.
                foreach (var batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Where(b => b.Trim().Length > 0))
                {
                    using (var command = new SqlCommand(batch, connection))
                        command.ExecuteNonQuery();
                }
            }
            Console.WriteLine("Database created from schema.sql");

            DsCreator.Build();
            // The folder is DestinationPath joined with ModelsNamespacePart plus ".gen", and
            // GetFiles throws if it is missing; ordinal sorting keeps the listing in the same
            // order on every run.
            var generated = Path.Combine(DsSettings.Creator.DestinationPath, DsSettings.Creator.ModelsNamespacePart + ".gen");
            foreach (var file in Directory.GetFiles(generated, "*.cs", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                Console.WriteLine("Generated " + Path.GetRelativePath(projectPath, file));

            UseGeneratedClasses();
        }

        /// <summary>
        /// Uses the generated classes: records, lists, filters, views and procedures.
        /// </summary>
        private static void UseGeneratedClasses()
        {
            // records
            int created = 0, updated = 0;
            // Only Ann gets a Photo, and only her photo length is read back below.
            var ann = new T_Person { Name = "Ann", Visits = 3, Active = true, Code = Guid.NewGuid(), Born = new DateTime(1990, 5, 1), Balance = 12.50m, Rating = 4.5, Photo = new byte[] { 1, 2, 3 } };
            var bob = new T_Person { Name = "Bob", Visits = 7, Active = false, Code = Guid.NewGuid(), Born = new DateTime(1975, 8, 9), Balance = 8.25m, Rating = 3 };
            ann.Created += (sender, e) => created++;
            bob.Created += (sender, e) => created++;
            // Interpolation holes are evaluated left to right, so {created} is read after both
            // Update() calls have run and fired their Created handlers.
            Console.WriteLine($"Update() of two new records inserted {ann.Update() + bob.Update()} rows, Created fired {created} times");
            var byName = new DsRecordFilter();
            byName.Where(T_Person.Field.Name, "Ann");
            // Ann's Id was never set here, so it is looked up by filtering on Name.
            int annId = T_Person.GetWhere(byName).Id;
            var person = T_Person.Get(annId);
            // "code" prints True when the Guid read back equals the one generated for ann.
            Console.WriteLine($"Get({annId}): {person.Name}, visits {person.Visits}, active {person.Active}, code {person.Code == ann.Code}, born {person.Born:yyyy-MM-dd}, balance {person.Balance}, rating {person.Rating}, photo {person.Photo.Length} bytes");
            // The handler is attached to the record returned by Get, not to ann, so only updates
            // made through person are counted.
            person.Updated += (sender, e) => updated++;
            person.Visits = 4;
            person.Update();
            // Get is called again so that the printed Visits comes from a new read, not from the
            // changed object.
            Console.WriteLine($"Update() of Ann: visits now {T_Person.Get(annId).Visits}, Updated fired {updated} time, Exists() {person.Exists()}, Count {T_Person.Count()}");
            // Flattens ToString's output onto one line: newlines become spaces and each pair of
            // spaces is removed.
            Console.WriteLine(person.ToString().Trim().Replace(Environment.NewLine, " ").Replace("  ", ""));
            var link = new T_PersonGroup { PersonId = annId, GroupId = 1 };
            // The same record is saved twice in one statement; holes run in order, so the first
            // number is the first call's count and the second shows what a repeated Update()
            // returns.
            Console.WriteLine($"link table: first Update() {link.Update()} row, second Update() {link.Update()} rows, Get() gives group {T_PersonGroup.Get(annId, 1).GroupId}");

            // lists
            var last = new DsRecordListFilter(1);
            // Of Ann and Bob, Name descending with MaxRecords 1 gives only Bob; the same filter
            // fetches Bob again for the delete at the end.
            last.OrderBy(T_Person.Field.Name, RecordOrder.Desc);
            Console.WriteLine($"MaxRecords 1, Name DESC: {string.Join(", ", T_PersonList.GetWhere(last).Select(p => p.Name))}");
            var all = T_PersonList.GetWhere(new DsRecordListFilter(0));
            // Ann's visits go from 4 to 14 and Bob's from 7 to 17, the two values the In condition
            // below lists.
            all.ForEach(p => p.Visits += 10);
            // The list is read again after Update() so the printed visits come from the database.
            Console.WriteLine($"MaxRecords 0: {all.Count} records; list.Update() saved {all.Update()}, visits now {string.Join(", ", T_PersonList.GetWhere(new DsRecordListFilter(0)).Select(p => p.Visits))}");

            // filters
            var filter = new DsRecordListFilter();
            // Traced on the two rows: only Ann has an n in her name, both visit counts are in the
            // list, only Ann was born in the range, and Ann is active, so only Ann can pass every
            // condition.
            filter.Like(T_Person.Field.Name, "n");
            filter.Where(T_Person.Field.Visits, new object[] { 14, 17 });
            filter.Where(T_Person.Field.Born, new DateTime(1980, 1, 1), new DateTime(1999, 12, 31));
            // The group start and end bracket the Active and Balance conditions, so the OR joins
            // only those two.
            filter.WhereGroupStart();
            filter.Where(T_Person.Field.Active, true);
            filter.Where(T_Person.Field.Balance, 100m, RecordCompare.Bigger, WhereField.OR);
            filter.WhereGroupEnd();
            Console.WriteLine($"Like, In, DateTime range and OR group find: {string.Join(", ", T_PersonList.GetWhere(filter).Select(p => p.Name))}");
            // The parameters come one per line; the newlines are replaced by "; " to print them on
            // a single line.
            Console.WriteLine("parameters: " + filter.ParameterFullString.Trim().Replace(Environment.NewLine, "; "));

            // views
            var viewFilter = new DsRecordFilter();
            viewFilter.Where(V_Person.Field.Id, annId);
            var view = V_Person.GetWhere(viewFilter);
            // A null filter is passed, so the list is whatever the view returns.
            Console.WriteLine($"V_Person.GetWhere: {view.Name}, balance {view.Balance}; V_PersonList (active only): {string.Join(", ", V_PersonList.GetWhere(null).Select(p => p.Name))}");

            // stored procedure
            Console.WriteLine($"P_PersonScore.Execute(\"%o%\", 10) = {P_PersonScore.Execute("%o%", 10)}");

            // table-valued parameter
            var persons = new List<Person>
            {
                new Person { Id = 1, Name = "Cy", Born = new DateTime(2000, 1, 1), Balance = 10.50m },
                new Person { Id = 2, Name = "Di", Born = new DateTime(2001, 1, 1), Balance = 5.25m }
            };
            // The two persons exist only in memory as rows of the DataTable passed to the
            // procedure; they are not saved to T_Person.
            Console.WriteLine($"P_PersonTotal.Execute(ConvertToDataTable(2 persons)) = {P_PersonTotal.Execute(DsRecordStatic.ConvertToDataTable(persons))}");

            // deletes
            var bobRecord = T_PersonList.GetWhere(last)[0];
            // Holes run left to right, so IsNew is read after Bob's Delete(), and Count is read
            // after all three deletes; DeleteWhere gets an empty filter with no conditions.
            Console.WriteLine($"Delete() of {bobRecord.Name}: {bobRecord.Delete()}, IsNew {bobRecord.IsNew}; static Delete({annId}) removed {T_Person.Delete(annId)}; DeleteWhere removed {T_PersonGroup.DeleteWhere(new DsRecordFilter())} link; {T_Person.Count()} persons left");
        }
    }
}
