/*
 * Manages the Contact table in SQL Server. It drops and recreates the table, fills it with sample
 * contacts read from a zipped XML resource, and inserts or reads contacts through a LINQ to SQL
 * data context. Raw SQL statements run through ExecuteCommand, each on its own short-lived
 * connection, while inserts and queries open an AddressDbModelDataContext for each call. Every
 * call shares the static ConnectionString, which starts from the application settings and can be
 * replaced before use. Callers work with ContactInfo, and ContactInfo2Contact and
 * Contact2ContactInfo convert to and from the mapped Contact rows.
 */
using AddressValidation.DataLayer.DataModel;
using AddressValidation.DataLayer.Entities;
using AddressValidation.DataLayer.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace AddressValidation.DataLayer
{
    public static class ContactDbManager
    {
        /// <summary>
        /// Every database call in this class reads this value, so changing it redirects all later
        /// operations.
        /// </summary>
        public static string ConnectionString { get; set; } = Settings.Default.ContactDataDbConnectionString;

        /// <summary>
        /// Create table 
        /// </summary>
        public static void CreateDataBase()
        {
            // The IDENTITY column gives each inserted row its Id, which is why ContactInfo2Contact
            // does not copy one. The statement fails if dbo.Contact already exists, so the table
            // must be dropped first, as InitMasterTable does.
            string sql = $@"
                CREATE TABLE[dbo].[Contact]
                ({Environment.NewLine}
                    [Id][int] IDENTITY(1,1) NOT NULL,{Environment.NewLine}
                    [FirstName] [nvarchar] (50) NULL,
	                [LastName] [nvarchar] (50) NULL,
	                [Address1] [nvarchar] (50) NULL,
	                [Address2] [nvarchar] (50) NULL,
	                [City] [nvarchar] (50) NULL,
	                [State] [nvarchar] (50) NULL,
	                [Zip] [nvarchar] (50) NULL,
	                [Country] [nvarchar] (50) NULL,
	                [Phone] [nvarchar] (50) NULL,
	                [Email] [nvarchar] (50) NULL,
	                [Custom1] [nvarchar] (50) NULL,
	                [Custom2] [nvarchar] (50) NULL,
	                [IsDuplicate] [bit] NOT NULL,
                    [IsVerified] [bit] NULL,
                        CONSTRAINT[PK_dbo.Contact] PRIMARY KEY CLUSTERED
                    (
                        [Id] ASC
                    )WITH(PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON[PRIMARY]
                ) ON[PRIMARY]";

            ExecuteCommand(ConnectionString, sql);
        }



        /// <summary>
        /// Rebuilds the table from scratch by dropping it, creating it and then loading the
        /// samples. The order matters: CREATE TABLE fails on an existing table, and the inserts
        /// need the table to exist. Any rows present before the call are lost.
        /// </summary>
        public static void InitMasterTable()
        {
            ClearTable(ConnectionString);
            CreateDataBase();
            InsertSampleData();
        }

        /// <summary>
        /// Execute SQL query
        /// </summary>
        internal static void ExecuteCommand(string connectionString, string sql)
        {
            // A new connection is opened and disposed for each statement, and nothing stays open
            // between calls, so separate statements do not share a transaction.
            using (var conn = new System.Data.SqlClient.SqlConnection(connectionString))
            {
                conn.Open();

                using (var command = new System.Data.SqlClient.SqlCommand(sql, conn))
                {
                    // ExecuteNonQuery suits DDL and other statements that return no rows, and the
                    // affected-row count it returns is discarded here.
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Execute SQL query
        /// </summary>
        internal static void ExecuteCommand(string sql)
        {
            ExecuteCommand(ConnectionString, sql);
        }

        /// <summary>
        /// delete tables in db
        /// </summary>
        internal static void ClearTable(string connectionString)
        {
            // IF EXISTS keeps this statement from failing when the table has not been created yet,
            // so a first run of InitMasterTable works on an empty database.
            string sql = "DROP TABLE IF EXISTS [dbo].[Contact]";

            ExecuteCommand(sql);
        }

        /// <summary>
        /// Sample data for building systems and test
        /// </summary>
        internal static void InsertSampleData()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();

            // The resource name must match the embedded file exactly, and the stream holds a zip
            // archive rather than the XML itself.
            using (Stream resFilestream = assembly.GetManifestResourceStream("AddressValidation.DataLayer.DataSources.ContactList"))
            {
                // Create the archive on top of the embedded file.
                using (ZipArchive archive = new ZipArchive(resFilestream, ZipArchiveMode.Read))
                {
                    // Only the first entry of the archive is read. An archive with no entries
                    // returns without inserting anything.
                    ZipArchiveEntry firstEntry = archive.Entries.FirstOrDefault();
                    if (firstEntry == null)
                    {
                        return;
                    }

                    XmlDocument xmldoc = new XmlDocument();
                    using (Stream targetStream = firstEntry.Open())
                    {
                        xmldoc.Load(targetStream);
                    }

                    // Each ContactList element directly under the NewDataSet root becomes one
                    // contact, and elements at any other path are ignored.
                    XmlNodeList contactNodes = xmldoc.SelectNodes("NewDataSet/ContactList");

                    List<ContactInfo> list = new List<ContactInfo>(contactNodes.Count);
                    foreach (XmlNode xmlNode in contactNodes)
                    {
                        // A missing child element, or one without text, yields null through the ?.
                        // chain. Custom fields always start empty and IsDuplicate starts false.
                        // IsVerified is true only when Status is "V" in either case, so "v" gives
                        // true, while "N" or a missing Status gives false, never null.
                        list.Add(new ContactInfo
                        {
                            FirstName = xmlNode["FirstName"]?.FirstChild?.Value,
                            LastName = xmlNode["LastName"]?.FirstChild?.Value,
                            Address1 = xmlNode["Address1"]?.FirstChild?.Value,
                            Address2 = xmlNode["Address2"]?.FirstChild?.Value,
                            City = xmlNode["City"]?.FirstChild?.Value,
                            State = xmlNode["State"]?.FirstChild?.Value,
                            Zip = xmlNode["Zip"]?.FirstChild?.Value,
                            Country = xmlNode["Country"]?.FirstChild?.Value,
                            Phone = xmlNode["Phone"]?.FirstChild?.Value,
                            Email = xmlNode["Email"]?.FirstChild?.Value,
                            Custom1 = string.Empty,
                            Custom2 = string.Empty,
                            IsDuplicate = false,
                            IsVerified = "V".Equals(xmlNode["Status"]?.FirstChild?.Value, StringComparison.OrdinalIgnoreCase)
                        });
                    }

                    // All the samples are inserted as one batch through AddContacts.
                    AddContacts(list);
                }
            }
        }
      
        /// <summary>
        /// Inserts one contact. The new row gets its Id from the database, and the Id of the
        /// ContactInfo passed in is neither used nor updated.
        /// </summary>
        public static void AddContact(ContactInfo contactInfo)
        {
            using (var dataman = new AddressDbModelDataContext(ConnectionString))
            {
                dataman.Contacts.InsertOnSubmit(ContactInfo2Contact(contactInfo));
                dataman.SubmitChanges();
            }
        }

        public static void AddContacts(IEnumerable<ContactInfo> contactInfos)
        {
            using (var dataman = new AddressDbModelDataContext(ConnectionString))
            {
                foreach (var ci in contactInfos)
                {
                    dataman.Contacts.InsertOnSubmit(ContactInfo2Contact(ci));
                }

                // Every insert is queued first and then submitted with a single SubmitChanges, so
                // one data context handles the whole batch. An empty sequence queues nothing.
                dataman.SubmitChanges();
            }
        }

        public static List<ContactInfo> GetContacts()
        {
            return GetContacts(null);
        }

        public static List<ContactInfo> GetContacts(bool isDuplicate)
        {
            // Paging is left off.
            return GetContacts(isDuplicate, null, null);
        }

        public static List<ContactInfo> GetContacts(int startIndex, int count)
        {
            return GetContacts(null, startIndex, count);
        }

        public static List<ContactInfo> GetContacts(int startIndex, int count, bool isDuplicate)
        {
            return GetContacts(isDuplicate, startIndex, count);
        }

        /// <summary>
        /// All the public overloads funnel into this method. A null isDuplicate means no filter.
        /// Paging applies only when both startIndex and count are given, and otherwise every
        /// matching row is returned.
        /// </summary>
        private static List<ContactInfo> GetContacts(bool? isDuplicate, int? startIndex = null, int? count = null)
        {
            List<ContactInfo> list = new List<ContactInfo>();

            using (var dataman = new AddressDbModelDataContext(ConnectionString))
            {
                IEnumerable<Contact> contacts;

                if (startIndex != null && count != null)
                {

                    // Filtering happens before Skip and Take, so pages count only matching rows.
                    // For example, startIndex 20 with count 10 returns the 21st to the 30th
                    // matching contacts.
                    contacts = isDuplicate != null ?
                        dataman.Contacts.Where(c => c.IsDuplicate == isDuplicate.Value).Skip(startIndex.Value).Take(count.Value) :
                        dataman.Contacts.Skip(startIndex.Value).Take(count.Value);
                }
                else
                {
                    contacts = isDuplicate == null ? dataman.Contacts : dataman.Contacts.Where(c => c.IsDuplicate == isDuplicate.Value);
                }

                // The query runs only when it is iterated and needs the data context still open,
                // so it is enumerated inside the using block.
                foreach (var contact in contacts)
                {
                    list.Add(Contact2ContactInfo(contact));
                }
            }

            return list;
        }

        /// <summary>
        /// Id is not copied, which leaves it to the identity column on insert.
        /// </summary>
        private static Contact ContactInfo2Contact(ContactInfo contactInfo)
        {
            return new Contact
            {
                FirstName = contactInfo.FirstName,
                LastName = contactInfo.LastName,
                Address1 = contactInfo.Address1,
                Address2 = contactInfo.Address2,
                City = contactInfo.City,
                State = contactInfo.State,
                Zip = contactInfo.Zip,
                Country = contactInfo.Country,
                Phone = contactInfo.Phone,
                Email = contactInfo.Email,
                Custom1 = contactInfo.Custom1,
                Custom2 = contactInfo.Custom2,
                IsDuplicate = contactInfo.IsDuplicate,
                IsVerified = contactInfo.IsVerified
            };
        }

        /// <summary>
        /// Unlike the reverse mapping, this copies Id, so contacts read back carry their database
        /// key.
        /// </summary>
        private static ContactInfo Contact2ContactInfo(Contact contact)
        {
            return new ContactInfo
            {
                Id = contact.Id,
                FirstName = contact.FirstName,
                LastName = contact.LastName,
                Address1 = contact.Address1,
                Address2 = contact.Address2,
                City = contact.City,
                State = contact.State,
                Zip = contact.Zip,
                Country = contact.Country,
                Phone = contact.Phone,
                Email = contact.Email,
                Custom1 = contact.Custom1,
                Custom2 = contact.Custom2,
                IsDuplicate = contact.IsDuplicate,
                IsVerified = contact.IsVerified
            };
        }
    }
}
