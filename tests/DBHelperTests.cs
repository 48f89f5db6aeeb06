/*
 * Exercises DBHelper against real store files, each test in its own temporary folder that the
 * constructor creates and Dispose deletes. Config writes the Store template to a new XML file with
 * a chosen version, store type and first V2 to V3 upgrade query. Every config names the same
 * app.sdf, so a test can reopen one store under several configs. Created makes a version 1 store
 * and leaves it connected. The Insert helpers bind all seven Items columns and run the named
 * insertion.
 */
using System;
using System.IO;
using Xunit;

namespace AldaLix.Tests
{
    public class DBHelperTests : IDisposable
    {
        /// <summary>
        /// The trailing separator lets DBHelper append the store file name directly.
        /// </summary>
        private string m_Folder = Path.Combine(Path.GetTempPath(), "dbhelper-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

        /// <summary>
        /// {0} is the StoreType, {1} the Version and {2} the first query of the V2 to V3 upgrade.
        /// </summary>
        private const string Store =
            "<DBStore StoreType='{0}' Version='{1}' StoreFilename='app.sdf' MaxSize='100'>" +
            "<SchemaCreation>" +
            "<Query name='meta'>CREATE TABLE Meta (Version INTEGER)</Query>" +
            "<Query name='metarow'>INSERT INTO Meta (Version) VALUES (1)</Query>" +
            "<Query name='items'>CREATE TABLE Items (Id INTEGER PRIMARY KEY, Name NVARCHAR(50), Count INT, Price FLOAT, Active BIT, Added DATETIME, Data IMAGE)</Query>" +
            "</SchemaCreation>" +
            "<SchemaCheck>" +
            "<Query name='version'>SELECT Version FROM Meta</Query>" +
            "<Query name='items'>SELECT name FROM sqlite_master WHERE name = 'Items'</Query>" +
            "</SchemaCheck>" +
            "<SchemaUpgrade>" +
            "<Upgrade_V1_TO_V2><Query name='notes'>CREATE TABLE Notes (Text TEXT)</Query><Query name='version'>UPDATE Meta SET Version = 2</Query></Upgrade_V1_TO_V2>" +
            "<Upgrade_V2_TO_V3><Query name='tags'>{2}</Query><Query name='version'>UPDATE Meta SET Version = 3</Query></Upgrade_V2_TO_V3>" +
            "</SchemaUpgrade>" +
            "<SelectionQueries><Query name='items'>SELECT * FROM Items ORDER BY Id</Query></SelectionQueries>" +
            "<InsertionQueries><Query name='item'>INSERT INTO Items VALUES (@Id, @Name, @Count, @Price, @Active, @Added, @Data)</Query></InsertionQueries>" +
            "<UpdatingQueries><Query name='rename'>UPDATE Items SET Name = @Name WHERE Id = @Id</Query></UpdatingQueries>" +
            "<DeletionQueries><Query name='item'><Steps><Step>DELETE FROM Items WHERE Id = @Id</Step><Step>DELETE FROM Items WHERE Name = @Name</Step></Steps></Query></DeletionQueries>" +
            "</DBStore>";

        public DBHelperTests()
        {
            Directory.CreateDirectory(m_Folder);
        }

        public void Dispose()
        {
            Directory.Delete(m_Folder, true);
        }

        /// <summary>
        /// Each call writes a new uniquely named file, so one test can hold configs of different
        /// versions side by side, all pointing at the same app.sdf.
        /// </summary>
        private string Config(int Version, int StoreType = 1, string TagsQuery = "CREATE TABLE Tags (Text TEXT)")
        {
            string path = m_Folder + Guid.NewGuid().ToString("N") + ".xml";
            File.WriteAllText(path, String.Format(Store, StoreType, Version, TagsQuery));
            return path;
        }

        /// <summary>
        /// Callers that go on to use another DBHelper on the same file close this one first.
        /// </summary>
        private DBHelper Created(string Password = "secret")
        {
            DBHelper db = new DBHelper(m_Folder, Config(1), Password);
            Assert.Equal(SchemaResult.SchemaFine, db.CreateDatabase());
            db.ConnectToDataStore();
            return db;
        }

        /// <summary>
        /// Name is passed with its '@' and the others without, and both forms bind to the insertion
        /// query's placeholders. Taking object lets DBNull.Value be passed for any column.
        /// </summary>
        private void Insert(DBHelper db, object Id, object Name, object Count, object Price, object Active, object Added, object Data, bool Transactionable = false)
        {
            db.ClearParameters();
            db.AddParameters("Id", Id);
            db.AddParameters("@Name", Name);
            db.AddParameters("Count", Count);
            db.AddParameters("Price", Price);
            db.AddParameters("Active", Active);
            db.AddParameters("Added", Added);
            db.AddParameters("Data", Data);
            db.QueryDataStore(QueryTypeEnum.Insertion, "item", Transactionable);
        }

        /// <summary>
        /// Zero, false, today's date and an empty byte array fill the remaining columns, so only Id
        /// and Name matter to the caller.
        /// </summary>
        private void Insert(DBHelper db, int Id, string Name, bool Transactionable = false)
        {
            Insert(db, Id, Name, 0, 0.0, false, DateTime.Today, new byte[0], Transactionable);
        }

        [Fact]
        public void CreateDatabaseMakesTheFileOnce()
        {
            DBHelper db = new DBHelper(m_Folder, Config(1), "secret");
            Assert.Equal(SchemaResult.SchemaFine, db.CreateDatabase());
            Assert.Equal(m_Folder + "app.sdf", db.StoreLocation);
            Assert.True(File.Exists(db.StoreLocation));
            // Creating over an existing file reports GeneralException instead of throwing.
            Assert.Equal(SchemaResult.GeneralException, db.CreateDatabase());

            // With this constructor the given path is the file itself, so the store lands at
            // full.db and not at the config's app.sdf.
            DBHelper full = new DBHelper(m_Folder + "full.db", true, Config(1), "secret");
            Assert.Equal(SchemaResult.SchemaFine, full.CreateDatabase());
            Assert.True(File.Exists(m_Folder + "full.db"));
        }

        [Fact]
        public void CheckSchemaReportsEachState()
        {
            DBHelper db = new DBHelper(m_Folder, Config(1), "secret");
            Assert.Equal(SchemaResult.DatabaseMissing, db.CheckSchema());
            Assert.Equal(SchemaResult.SchemaFine, db.CreateDatabase());
            Assert.Equal(SchemaResult.SchemaFine, db.CheckSchema());

            db.ConnectToDataStore();
            // Dropping Items leaves Meta and its version, so the check reports MissingStuff and
            // not an upgrade.
            db.QueryDataStore(QueryTypeEnum.Creation, false, "DROP TABLE Items");
            Assert.Equal(SchemaResult.MissingStuff, db.CheckSchema());

            db.ConnectToDataStore();
            // Without Meta the version query fails, which the check reports as UpgradeRequired
            // with CurrentVersion 0.
            db.QueryDataStore(QueryTypeEnum.Creation, false, "DROP TABLE Meta");
            Assert.Equal(SchemaResult.UpgradeRequired, db.CheckSchema());
            Assert.Equal(0, db.CurrentVersion);
        }

        [Fact]
        public void UpgradeDatabaseRunsEachStep()
        {
            // Makes a version 1 store and closes it, so a second helper with a version 3 config
            // can open the same file.
            Created().CloseDataStore();

            DBHelper db = new DBHelper(m_Folder, Config(3), "secret");
            Assert.Equal(SchemaResult.UpgradeRequired, db.CheckSchema());
            Assert.Equal(1, db.CurrentVersion);
            // Both the V1_TO_V2 and V2_TO_V3 steps run, taking the stored version from 1 to 3.
            Assert.Equal(SchemaResult.SchemaFine, db.UpgradeDatabase());
            Assert.Equal(SchemaResult.SchemaFine, db.CheckSchema());
            Assert.Equal(3, db.CurrentVersion);
        }

        [Fact]
        public void UpgradeDatabaseKeepsCommittedStepsWhenOneFails()
        {
            Created().CloseDataStore();

            // The V2 to V3 step's first query creates Meta, which already exists, so that step
            // fails after V1 to V2 has committed.
            DBHelper db = new DBHelper(m_Folder, Config(3, 1, "CREATE TABLE Meta (Text TEXT)"), "secret");
            Assert.Equal(SchemaResult.GeneralException, db.UpgradeDatabase());
            Assert.Equal(SchemaResult.UpgradeRequired, db.CheckSchema());
            // A retry fails the same way, and the stored version stays at 2.
            Assert.Equal(SchemaResult.GeneralException, db.UpgradeDatabase());
            Assert.Equal(SchemaResult.UpgradeRequired, db.CheckSchema());
            Assert.Equal(2, db.CurrentVersion);
        }

        [Fact]
        public void NamedQueriesTakeParametersAndReadBack()
        {
            DBHelper db = Created();
            DateTime added = new DateTime(2024, 2, 29, 13, 45, 10);
            Insert(db, 1, "Ann", 5, 2.5, true, added, new byte[] { 1, 2, 3 });
            Insert(db, 2, "Bob");
            Insert(db, 3, "Cid");

            db.ClearParameters();
            db.AddParameters("Id", 1);
            db.AddParameters("Name", "Anna");
            db.QueryDataStore(QueryTypeEnum.Updating, "rename", false);

            db.ClearParameters();
            db.AddParameters("Id", 2);
            db.AddParameters("Name", "Cid");
            // Deletion runs both steps with the same parameters: Id 2 removes Bob and Name Cid
            // removes Cid, leaving Anna before row 4 is added.
            db.QueryDataStore(QueryTypeEnum.Deletion, "item", false);

            // Row 4 holds DBNull in every column but Id, for the null reads below.
            Insert(db, 4, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value);
            db.QueryDataStore(QueryTypeEnum.Selection, "items", false);
            Assert.True(db.HasRows());
            Assert.True(db.ReadFirst());
            // Column lookup ignores case, so name finds Name.
            Assert.Equal("Anna", db.GetString(db.GetOrdinal("name")));
            Assert.Equal(5, db.GetInt32(db.GetOrdinal("Count")));
            Assert.Equal(2.5, db.GetDouble(db.GetOrdinal("Price")));
            Assert.True(db.GetBoolean(db.GetOrdinal("Active")));
            Assert.Equal(added, db.GetDateTime(db.GetOrdinal("Added")));
            Assert.Equal(new byte[] { 1, 2, 3 }, db.GetBytes(db.GetOrdinal("Data")));
            // Id comes back from GetValue as a 64-bit integer.
            Assert.Equal(1L, db.GetValue(db.GetOrdinal("Id")));

            Assert.True(db.Read());
            Assert.Equal(4, db.GetInt32(0));
            // A null string reads as empty, while the other typed getters return null and GetValue
            // returns null rather than DBNull.
            Assert.Equal("", db.GetString(1));
            Assert.Null(db.GetInt32(2));
            Assert.Null(db.GetDouble(3));
            Assert.Null(db.GetBoolean(4));
            Assert.Null(db.GetDateTime(5));
            Assert.Null(db.GetValue(6));
            // Only rows 1 and 4 remain, so a third read reports no row.
            Assert.False(db.Read());
        }

        [Fact]
        public void LiteralQueryTakesParameters()
        {
            DBHelper db = Created();
            db.ClearParameters();
            db.AddParameters("v", 1);
            // Parameters bind in the literal-SQL overload as they do in named queries.
            db.QueryDataStore(QueryTypeEnum.Selection, false, "SELECT Version FROM Meta WHERE Version = @v");
            Assert.True(db.ReadFirst());
            Assert.Equal(1, db.GetInt32(0));
        }

        [Fact]
        public void RolledBackInsertIsGoneAndCommittedStays()
        {
            DBHelper db = Created();
            // The inserts pass Transactionable true so they run inside the started transaction:
            // the rolled-back row 1 is gone and only Bob remains.
            db.StartTransaction();
            Insert(db, 1, "Ann", true);
            db.RollbackTransaction();
            db.StartTransaction();
            Insert(db, 2, "Bob", true);
            db.CommitTransaction();

            db.QueryDataStore(QueryTypeEnum.Selection, "items", false);
            Assert.True(db.ReadFirst());
            Assert.Equal("Bob", db.GetString(1));
            Assert.False(db.Read());
        }

        [Fact]
        public void ChangePasswordKeepsTheRows()
        {
            DBHelper db = new DBHelper(m_Folder, Config(1), "old");
            // Before the store exists, ChangePassword returns false.
            Assert.False(db.ChangePassword("new"));
            Assert.Equal(SchemaResult.SchemaFine, db.CreateDatabase());
            Assert.Equal(SchemaResult.SchemaFine, new DBHelper(m_Folder, Config(1), "old").CheckSchema());
            db.ConnectToDataStore();
            Insert(db, 1, "Ann");
            Assert.True(db.ChangePassword("new"));
            db.CloseDataStore();

            // After the change the old password fails the check with GeneralException, while the
            // new one opens the store with its row intact.
            Assert.Equal(SchemaResult.GeneralException, new DBHelper(m_Folder, Config(1), "old").CheckSchema());
            DBHelper reopened = new DBHelper(m_Folder, Config(1), "new");
            Assert.Equal(SchemaResult.SchemaFine, reopened.CheckSchema());
            reopened.ConnectToDataStore();
            reopened.QueryDataStore(QueryTypeEnum.Selection, "items", false);
            Assert.True(reopened.ReadFirst());
            Assert.Equal("Ann", reopened.GetString(1));
        }

        [Fact]
        public void WeekdaysAreTheEngines()
        {
            DBHelper db = Created();
            // Sunday counts as 1 and Saturday as 7.
            Assert.Equal(7, db.SaturdayDayofWeek);
            Assert.Equal(1, db.SundayDayofWeek);
        }

        [Fact]
        public void SqlServerStoreTypeIsRejected()
        {
            // With StoreType 2 in the config, creation reports GeneralException and named queries
            // throw a plain Exception.
            DBHelper db = new DBHelper(m_Folder, Config(1, 2), "secret");
            Assert.Equal(SchemaResult.GeneralException, db.CreateDatabase());
            Assert.Throws<Exception>(() => db.QueryDataStore(QueryTypeEnum.Selection, "items", false));
        }
    }
}
