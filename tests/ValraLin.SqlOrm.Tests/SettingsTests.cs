/*
 * Checks DsSettings.Load against a temporary folder. A JSON settings file is read into
 * DsSettings.Creator, and an encrypted copy is written beside it that loads on its own once the
 * JSON file is gone. With neither file present, defaults are used and both files are created.
 * Dispose clears the static setting and deletes the folder.
 */
using System;
using System.IO;
using ValraLin.SqlOrm;
using Xunit;

namespace ValraLin.SqlOrm.Tests
{
    public class SettingsTests : IDisposable
    {
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "DsSettings" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            DsSettings.Creator = null;
            if (Directory.Exists(m_folder))
                Directory.Delete(m_folder, true);
        }

        [Fact]
        public void JsonIsReadAndEncryptedCopyWrittenThatLoadsAlone()
        {
            Directory.CreateDirectory(m_folder);
            File.WriteAllText(Path.Combine(m_folder, DsConstants.ConfigFile), "{ \"ConnectionString\": \"Data Source=x\", \"ListSuffix\": \"Set\", \"DestinationPath\": \"out\" }");

            DsSettings.Load(m_folder);

            Assert.Equal(("Data Source=x", "Set", "out"), (DsSettings.Creator.ConnectionString, DsSettings.Creator.ListSuffix, DsSettings.Creator.DestinationPath));
            var encrypted = File.ReadAllText(Path.Combine(m_folder, DsConstants.ConfigFileX));
            // The encrypted copy must not show the connection string as plain text.
            Assert.DoesNotContain("Data Source", encrypted);

            File.Delete(Path.Combine(m_folder, DsConstants.ConfigFile));
            DsSettings.Creator = null;
            DsSettings.Load(m_folder);
            Assert.Equal(("Data Source=x", "Set"), (DsSettings.Creator.ConnectionString, DsSettings.Creator.ListSuffix));
        }

        [Fact]
        public void WithoutFilesDefaultsAreWrittenForTheProjectPath()
        {
            DsSettings.Load(m_folder);

            // With no files, the destination path defaults to the folder passed to Load, and no
            // connection string is set.
            Assert.Equal(m_folder, DsSettings.Creator.DestinationPath);
            Assert.Null(DsSettings.Creator.ConnectionString);
            Assert.True(File.Exists(Path.Combine(m_folder, DsConstants.ConfigFile)));
            Assert.True(File.Exists(Path.Combine(m_folder, DsConstants.ConfigFileX)));
        }
    }
}
