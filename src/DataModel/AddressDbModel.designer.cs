using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace AddressValidation.DataLayer.DataModel
{
    /// <summary>
    /// LINQ to SQL data context for the ContactData database.
    /// </summary>
    [Database(Name = "ContactData")]
    public partial class AddressDbModelDataContext : DataContext
    {
        private static MappingSource mappingSource = new AttributeMappingSource();

        public AddressDbModelDataContext(string connection) : base(connection, mappingSource)
        {
        }

        public Table<Contact> Contacts
        {
            get { return GetTable<Contact>(); }
        }
    }

    /// <summary>
    /// Row of dbo.Contact, with the columns of ContactDbManager.CreateDataBase.
    /// </summary>
    [Table(Name = "dbo.Contact")]
    public partial class Contact
    {
        [Column(DbType = "Int NOT NULL IDENTITY", IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert)]
        public int Id { get; set; }
        [Column(DbType = "NVarChar(50)")]
        public string FirstName { get; set; }
        [Column(DbType = "NVarChar(50)")]
        public string LastName { get; set; }
        [Column(DbType = "NVarChar(50)")]
        public string Address1 { get; set; }
        [Column(DbType = "NVarChar(50)")]
        public string Address2 { get; set; }
        [Column(DbType = "NVarChar(50)")]
        public string City { get; set; }
        [Column(DbType = "NVarChar(50)")]
        public string State { get; set; }
        [Column(DbType = "NVarChar(50)")]
        public string Zip { get; set; }
        [Column(DbType = "NVarChar(50)")]
        public string Country { get; set; }
        [Column(DbType = "NVarChar(50)")]
        public string Phone { get; set; }
        [Column(DbType = "NVarChar(50)")]
        public string Email { get; set; }
        [Column(DbType = "NVarChar(50)")]
        public string Custom1 { get; set; }
        [Column(DbType = "NVarChar(50)")]
        public string Custom2 { get; set; }
        [Column(DbType = "Bit NOT NULL")]
        public bool IsDuplicate { get; set; }
        [Column(DbType = "Bit")]
        public bool? IsVerified { get; set; }
    }
}
