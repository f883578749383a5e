using System;
using System.IO;
using System.Linq;
using ValraLin.SqlOrm;
using Xunit;

namespace ValraLin.SqlOrm.Tests
{
    public class GeneratorTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each test instance keeps the folders of different tests apart.
        /// </summary>
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "DsCreator" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            DsSettings.Creator = null;
            if (Directory.Exists(m_folder))
                Directory.Delete(m_folder, true);
        }

        /// <summary>
        /// Relative paths are sorted ordinally, so the expected and actual lists compare
        /// independently of the order in which directories are enumerated.
        /// </summary>
        private static string[] Files(string folder) => Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(folder, f)).OrderBy(f => f, StringComparer.Ordinal).ToArray();

        /// <summary>
        /// The text without the copyright line, whose year follows the clock.
        /// </summary>
        private static string[] Body(string file) => File.ReadAllLines(file).Where(l => !l.StartsWith("// (c)")).ToArray();

        [Fact]
        public void BuildWritesTheExampleModelsAndLog()
        {
            DsSettings.Creator = StandIn.Settings(m_folder);

            Assert.True(DsCreator.Build());

            var expected = Path.Combine(StandIn.ExampleFolder, "Models.gen");
            var actual = Path.Combine(m_folder, "Models.gen");
            // The set of file names must match the committed example first, and then, in the loop,
            // the lines of each file.
            Assert.Equal(Files(expected), Files(actual));
            foreach (var file in Files(expected))
                Assert.Equal(Body(Path.Combine(expected, file)), Body(Path.Combine(actual, file)));
            Assert.Contains("# Done", File.ReadAllText(Path.Combine(m_folder, DsConstants.LogFile)));
        }

        [Fact]
        public void CleanDeletesStaleFilesAndPartialUserFilesAreWrittenOnce()
        {
            DsSettings.Creator = StandIn.Settings(m_folder);
            DsSettings.Creator.GeneratePartialUserClasses = true;
            // This generated file has no database item behind it, so the build must delete it.
            var stale = Path.Combine(m_folder, "Models.gen", "Tables", "T_Gone.g.cs");
            Directory.CreateDirectory(Path.GetDirectoryName(stale));
            File.WriteAllText(stale, "// stale");

            DsCreator.Build();

            Assert.False(File.Exists(stale));
            Assert.Contains("public partial class T_Person : DsRecordBase", File.ReadAllText(Path.Combine(m_folder, "Models.gen", "Tables", "T_Person.g.cs")));
            Assert.Contains("public partial class T_PersonList : DsRecordListBase<T_Person>", File.ReadAllText(Path.Combine(m_folder, "Models.gen", "Tables", "T_PersonList.g.cs")));
            var user = Path.Combine(m_folder, "Models", "Tables", "T_Person.cs");
            Assert.Contains("public partial class T_Person", File.ReadAllText(user));
            Assert.True(File.Exists(Path.Combine(m_folder, "Models", "Procedures", "P_PersonScore.cs")));

            // The second build must leave a user file that already exists untouched.
            File.WriteAllText(user, "// mine");
            DsCreator.Build();
            Assert.Equal("// mine", File.ReadAllText(user));
        }

        [Fact]
        public void PrefixSuffixAndNamespaceSettingsShapeTheOutput()
        {
            DsSettings.Creator = StandIn.Settings(m_folder);
            DsSettings.Creator.UsePrefix = false;
            DsSettings.Creator.ListSuffix = "Set";
            DsSettings.Creator.ModelsNamespacePart = "Data";
            DsSettings.Creator.UseResharperSuppression = false;
            // The entry is lower case and still excludes T_PersonGroup. The file written earlier
            // for it must be gone after the build, and no new one may appear.
            DsSettings.Creator.IgnoreItems.Add("t_persongroup");
            var earlier = Path.Combine(m_folder, "Data.gen", "Tables", "T_PersonGroup.g.cs");
            Directory.CreateDirectory(Path.GetDirectoryName(earlier));
            File.WriteAllText(earlier, "// earlier");

            DsCreator.Build();

            var person = File.ReadAllText(Path.Combine(m_folder, "Data.gen", "Tables", "T_Person.g.cs"));
            Assert.Contains("namespace Example.Data.Tables", person);
            Assert.DoesNotContain("ReSharper", person);
            // ListSuffix "Set" takes the place of the list suffix in generated names, giving
            // V_PersonSet.
            Assert.True(File.Exists(Path.Combine(m_folder, "Data.gen", "Views", "V_PersonSet.g.cs")));
            Assert.True(File.Exists(Path.Combine(m_folder, "Data.gen", "Objects", "T_Person.g.cs")));
            Assert.DoesNotContain(Files(m_folder), f => f.Contains("T_PersonGroup"));
        }

        [Fact]
        public void BuildWithoutConnectionStringStopsBeforeConnecting()
        {
            DsSettings.Creator = new DsCreatorSettings { DestinationPath = m_folder };

            // The exception comes before any log file is written, so no log exists afterwards.
            Assert.Throws<ArgumentNullException>(() => DsCreator.Build());
            Assert.False(File.Exists(Path.Combine(m_folder, DsConstants.LogFile)));
        }
    }
}
