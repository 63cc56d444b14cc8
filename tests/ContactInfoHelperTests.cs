/*
 * Checks how ContactInfoHelper maps between DataTables with free-form column headers and
 * ContactInfo. The Table helper puts each column's own name in angle brackets in the first row, so
 * every assertion shows which source column a field came from. A second row, filled with "second
 * row", shows that only the first row is read.
 */
using AddressValidation.DataLayer.Entities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xunit;

namespace AddressValidation.DataLayer.Tests
{
    public class ContactInfoHelperTests
    {
        private static DataTable Table(params string[] columns)
        {
            var table = new DataTable();
            foreach (var column in columns) table.Columns.Add(column);
            table.Rows.Add(columns.Select(c => (object)("<" + c + ">")).ToArray());
            table.Rows.Add(columns.Select(c => (object)"second row").ToArray());
            return table;
        }

        [Fact]
        public void CreateContactInfoTakesTheFirstNamePresentInOrderAndFlagsFromArguments()
        {
            // "FirstName" comes before "Common Name" in the table, yet the test expects "<Common
            // Name>". The helper's own order of accepted names decides, not the table's column
            // order.
            var contact = ContactInfoHelper.CreateContactInfo(
                Table("FirstName", "Common Name", "Last Name", "Address1", "V Primary Address", "V Secondary Address", "Address2", "V City", "City", "Zip", "Phone"),
                true, false);

            Assert.Equal("<Common Name>", contact.FirstName);
            Assert.Equal("<Last Name>", contact.LastName);
            Assert.Equal("<V Primary Address>", contact.Address1);
            Assert.Equal("<Address2>", contact.Address2);
            Assert.Equal("<V City>", contact.City);
            Assert.Equal("<Zip>", contact.Zip);
            Assert.Equal("<Phone>", contact.Phone);
            Assert.Null(contact.Email);
            Assert.True(contact.IsDuplicate);
            Assert.False(contact.IsVerified);
        }

        [Fact]
        public void CreateContactInfoGivesNullForAnEmptyTableAndEmptyTextForDBNull()
        {
            var table = Table("Email");
            // Clone copies the columns without the rows, so a table with no rows is expected to
            // give a null Email.
            Assert.Null(ContactInfoHelper.CreateContactInfo(table.Clone(), false, false).Email);

            table.Rows[0]["Email"] = DBNull.Value;
            Assert.Equal("", ContactInfoHelper.CreateContactInfo(table, false, false).Email);
        }

        [Fact]
        public void ListContactInfoToDataTableHasCanonicalColumnsAndVerifiedAsText()
        {
            var table = ContactInfoHelper.ListContactInfoToDataTable(new List<ContactInfo>
            {
                new ContactInfo { FirstName = "Ada", Custom2 = "x", IsDuplicate = true, IsVerified = true },
                new ContactInfo { FirstName = "Bo" }
            });

            Assert.Equal(new[] { "FirstName", "LastName", "Address1", "Address2", "City", "State", "Zip", "Country", "Phone", "Email", "Custom1", "Custom2", "VerifiedAddress" },
                table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(2, table.Rows.Count);
            Assert.Equal("x", table.Rows[0]["Custom2"]);
            // VerifiedAddress holds the bool as text, "True" here. A null IsVerified gives DBNull.
            Assert.Equal(true.ToString(), table.Rows[0]["VerifiedAddress"]);
            Assert.Equal(DBNull.Value, table.Rows[1]["VerifiedAddress"]);
        }

        [Fact]
        public void NormilizeMapsAcceptedNamesToCanonicalOnes()
        {
            // The two input rows are expected to give one output row. Its VerifiedAddress takes
            // the text of the flag passed in.
            var table = ContactInfoHelper.Normilize(Table("V City", "First Name"), true);

            Assert.Equal(1, table.Rows.Count);
            Assert.Equal("<V City>", table.Rows[0]["City"]);
            Assert.Equal("<First Name>", table.Rows[0]["FirstName"]);
            Assert.Equal(true.ToString(), table.Rows[0]["VerifiedAddress"]);
        }
    }
}
