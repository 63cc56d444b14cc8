/*
 * Runs every test against one TdsServer that is shared by the whole class, so catalogs and rows
 * carry over from test to test. xUnit makes a new instance for each test, so the constructor
 * resets the static ConnectionString to ContactData even after a test has pointed it at another
 * catalog. Each test first calls InitMasterTable to start from the sample contacts.
 */
using AddressValidation.DataLayer.Entities;
using SqlServerStandIn;
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Xunit;

namespace AddressValidation.DataLayer.Tests
{
    /// <summary>
    /// Runs the database jobs against the SQL Server stand-in, started in this process on a free
    /// loopback port with its catalogs in a fresh folder.
    /// </summary>
    public class ContactDbManagerTests
    {
        /// <summary>
        /// A static initializer starts the server once, when the class is first used, not once for
        /// each test.
        /// </summary>
        private static readonly TdsServer Server = StartServer();

        private static TdsServer StartServer()
        {
            // Port 0 lets the operating system choose a free port, which Port then reads back for
            // the connection strings.
            var server = new TdsServer(0, Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName);
            server.Start();
            return server;
        }

        public ContactDbManagerTests()
        {
            ContactDbManager.ConnectionString = Catalog("ContactData");
        }

        private static string Catalog(string name)
        {
            return $"Data Source=127.0.0.1,{Server.Port};Initial Catalog={name};User ID=contact;Password=contact";
        }

        [Fact]
        public void InitMasterTableRebuildsTheTableWithTheSampleContactsAsMapped()
        {
            ContactDbManager.InitMasterTable();
            ContactDbManager.AddContact(new ContactInfo { FirstName = "Extra" });
            // The second rebuild must drop the "Extra" row, leaving only the five sample contacts.
            ContactDbManager.InitMasterTable();

            var contacts = ContactDbManager.GetContacts();
            Assert.Equal(new[] { "Ada", "Brook", "Carlos", "Dana", "Eli" }, contacts.Select(c => c.FirstName));
            Assert.Equal(new bool?[] { true, false, true, false, true }, contacts.Select(c => c.IsVerified));
            Assert.Equal("Suite 1", contacts[0].Address2);
            Assert.Null(contacts[2].Email);
            Assert.All(contacts, c => Assert.True(c.Custom1 == "" && c.Custom2 == "" && !c.IsDuplicate));
        }

        [Fact]
        public void CreateDataBaseMakesAnEmptyTableInTheCatalogThatConnectionStringNames()
        {
            ContactDbManager.InitMasterTable();
            Assert.Throws<SqlException>(() => ContactDbManager.CreateDataBase());

            // A catalog name that has not been used before gives a new database file, so the table
            // can be created there.
            ContactDbManager.ConnectionString = Catalog("Other" + Guid.NewGuid().ToString("N"));
            ContactDbManager.CreateDataBase();
            Assert.Empty(ContactDbManager.GetContacts());

            ContactDbManager.AddContact(new ContactInfo { FirstName = "Zed", City = "Austin", IsDuplicate = true });
            var contact = Assert.Single(ContactDbManager.GetContacts());
            Assert.Equal("Austin", contact.City);
            Assert.True(contact.IsDuplicate);
            Assert.Null(contact.IsVerified);
        }

        [Fact]
        public void AddContactsAddsTheWholeBatchOrNoneOfIt()
        {
            ContactDbManager.InitMasterTable();
            ContactDbManager.AddContacts(new[] { new ContactInfo { FirstName = "Fay" }, new ContactInfo { FirstName = "Gus" } });
            Assert.Equal(7, ContactDbManager.GetContacts().Count);

            var tooLong = new ContactInfo { FirstName = "Hal", City = new string('c', 51) };
            // A City of 51 characters exceeds NVarChar(50). The test expects the whole batch to
            // roll back, so "Ivy", which came first, must be missing too.
            Assert.Throws<SqlException>(() => ContactDbManager.AddContacts(new[] { new ContactInfo { FirstName = "Ivy" }, tooLong }));
            Assert.Equal(new[] { "Fay", "Gus" }, ContactDbManager.GetContacts().Skip(5).Select(c => c.FirstName));
        }

        [Fact]
        public void GetContactsFiltersByDuplicateFlagAndPages()
        {
            ContactDbManager.InitMasterTable();
            ContactDbManager.AddContacts(new[] { "Jo", "Kim", "Lu" }.Select(n => new ContactInfo { FirstName = n, IsDuplicate = true }));

            Assert.Equal(new[] { "Jo", "Kim", "Lu" }, ContactDbManager.GetContacts(true).Select(c => c.FirstName));
            Assert.Equal(5, ContactDbManager.GetContacts(false).Count);
            // (1, 2) skips one row and takes two: Ada is skipped, giving Brook and Carlos.
            Assert.Equal(new[] { "Brook", "Carlos" }, ContactDbManager.GetContacts(1, 2).Select(c => c.FirstName));
            var duplicatesPage = ContactDbManager.GetContacts(1, 5, true);
            Assert.Equal(new[] { "Kim", "Lu" }, duplicatesPage.Select(c => c.FirstName));
            // Ids 7 and 8 show that the rebuild restarts the identity at 1: the samples take 1 to
            // 5, then Jo 6, Kim 7, Lu 8.
            Assert.Equal(new[] { 7, 8 }, duplicatesPage.Select(c => c.Id));
        }
    }
}
