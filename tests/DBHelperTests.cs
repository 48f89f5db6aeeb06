using System;
using System.IO;
using Xunit;

namespace AldaLix.Tests
{
    public class DBHelperTests : IDisposable
    {
        private string m_Folder = Path.Combine(Path.GetTempPath(), "dbhelper-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

        private const string Store =
            "<DBStore StoreType='1' Version='1' StoreFilename='app.sdf' MaxSize='100'>" +
            "<SchemaCreation>" +
            "<Query name='meta'>CREATE TABLE Meta (Version INTEGER)</Query>" +
            "<Query name='metarow'>INSERT INTO Meta (Version) VALUES (1)</Query>" +
            "<Query name='people'>CREATE TABLE People (Name TEXT)</Query>" +
            "</SchemaCreation>" +
            "<SchemaCheck>" +
            "<Query name='version'>SELECT Version FROM Meta</Query>" +
            "<Query name='people'>SELECT name FROM sqlite_master WHERE name = 'People'</Query>" +
            "</SchemaCheck>" +
            "</DBStore>";

        public DBHelperTests()
        {
            Directory.CreateDirectory(m_Folder);
        }

        public void Dispose()
        {
            Directory.Delete(m_Folder, true);
        }

        private string WriteConfig(string name, string xml)
        {
            string path = m_Folder + name;
            File.WriteAllText(path, xml);
            return path;
        }

        [Fact]
        public void CreateDatabaseWithPasswordGivesFineSchema()
        {
            DBHelper db = new DBHelper(m_Folder, WriteConfig("store.xml", Store), "secret");

            Assert.Equal(SchemaResult.SchemaFine, db.CreateDatabase());
            Assert.Equal(SchemaResult.SchemaFine, db.CheckSchema());
        }
    }
}
