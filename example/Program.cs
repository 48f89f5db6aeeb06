/*
 * Prepares the customer store in the working folder, then adds each command-line argument as a
 * customer and prints every customer. The schema is checked first. A missing store is created and
 * an older one upgraded. Any state other than SchemaFine ends the run with exit code 1 before a
 * connection is opened. Each insertion is bound to its own single Name parameter, and the listing
 * looks up its columns by name.
 */
using System;
using System.IO;

namespace AldaLix.Example
{
    /// <summary>
    /// Keeps a list of customers in example.sdf in the working folder: each name on the command
    /// line is added, then every customer is listed.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The folder ends in a separator because the store's file name is appended to it
            // directly, as the tests' StoreLocation check shows.
            DBHelper db = new DBHelper(Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar,
                                       Path.Combine(AppContext.BaseDirectory, "Store.xml"), "example-password");

            SchemaResult result = db.CheckSchema();
            if (SchemaResult.DatabaseMissing == result)
            {
                result = db.CreateDatabase();
            }
            else if (SchemaResult.UpgradeRequired == result)
            {
                result = db.UpgradeDatabase();
            }

            // Both branches reassign result, so this catches a failed creation or upgrade as well
            // as any other state the check reported.
            if (SchemaResult.SchemaFine != result)
            {
                Console.WriteLine("The database at {0} cannot be used: {1}", db.StoreLocation, result);
                return 1;
            }

            db.ConnectToDataStore();
            foreach (string name in args)
            {
                db.ClearParameters();
                db.AddParameters("Name", name);
                db.QueryDataStore(QueryTypeEnum.Insertion, "customer", false);
            }

            db.ClearParameters();
            db.QueryDataStore(QueryTypeEnum.Selection, "customers", false);
            Console.WriteLine("Customers in {0}:", db.StoreLocation);
            while (db.Read())
            {
                // Columns are found by name, so their order in the customers query does not
                // matter.
                Console.WriteLine("{0,4}  {1}", db.GetInt32(db.GetOrdinal("Id")), db.GetString(db.GetOrdinal("Name")));
            }
            db.CloseDataStore();
            return 0;
        }
    }
}
