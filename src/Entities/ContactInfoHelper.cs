/*
 * Turns a loosely shaped DataTable into a ContactInfo, and contacts back into a table with fixed
 * column names. CreateContactInfo reads only the first row and takes each field from whichever of
 * several alternative column names is present. ListContactInfoToDataTable writes contacts out in a
 * 13-column layout, and Normilize chains the two to reshape a single-row table.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace AddressValidation.DataLayer.Entities
{
    public class ContactInfoHelper
    {
        public static ContactInfo CreateContactInfo(DataTable table, bool isDuplicate, bool isVerified)
        {
            ContactInfo contact = new ContactInfo();

            // Alternatives are tried in the order listed. If both "Common Name" and "First Name"
            // are present, the value comes from "Common Name".
            contact.FirstName = Extract(table, "Common Name", "FirstName", "First Name");
            contact.LastName = Extract(table, "LastName", "Last Name");
            contact.Address1 = Extract(table, "V Primary Address", "Address1");
            contact.Address2 = Extract(table, "Address2", "V Secondary Address");
            contact.City = Extract(table, "V City", "City");
            contact.State = Extract(table, "V State", "State");
            contact.Zip = Extract(table, "V Zip Code", "Zip");
            contact.Country = Extract(table, "V Country", "Country");
            contact.Phone = Extract(table, "Phone");
            contact.Email = Extract(table, "Email");
            contact.Custom1 = Extract(table, "Custom1");
            contact.Custom2 = Extract(table, "Custom2");
            contact.IsDuplicate = isDuplicate;
            contact.IsVerified = isVerified;

            return contact;

        }

        /// <summary>
        /// Returns the value of the first listed column that exists, taken from row 0 only, and
        /// later rows are ignored. A table with no rows, or one with none of the names present,
        /// gives null. A present column holding DBNull gives an empty string, and the later names
        /// are then not tried.
        /// </summary>
        private static string Extract(DataTable dt, params string[] columnNames)
        {
            if(dt.Rows.Count > 0)
            {
                foreach (var columnName in columnNames)
                {
                    if (dt.Columns.Contains(columnName))
                    {
                        return dt.Rows[0][columnName]?.ToString();
                    }
                }
            }

            return null;
        }


        public static DataTable ListContactInfoToDataTable(List<ContactInfo> list)
        {
            DataTable dt = new DataTable("Contacts");
            dt.Columns.Add("FirstName", typeof(string));
            dt.Columns.Add("LastName", typeof(string));
            dt.Columns.Add("Address1", typeof(string));
            dt.Columns.Add("Address2", typeof(string));
            dt.Columns.Add("City", typeof(string));
            dt.Columns.Add("State", typeof(string));
            dt.Columns.Add("Zip", typeof(string));
            dt.Columns.Add("Country", typeof(string));
            dt.Columns.Add("Phone", typeof(string));
            dt.Columns.Add("Email", typeof(string));
            dt.Columns.Add("Custom1", typeof(string));
            dt.Columns.Add("Custom2", typeof(string));            
            // Id and IsDuplicate are not written out. IsVerified goes into this string-typed
            // column, so it is stored as text.
            dt.Columns.Add("VerifiedAddress", typeof(string));

            foreach (var item in list)
            {
                DataRow dr = dt.NewRow();
                dr["FirstName"] = item.FirstName;
                dr["LastName"] = item.LastName;
                dr["Address1"] = item.Address1;
                dr["Address2"] = item.Address2;
                dr["City"] = item.City;
                dr["State"] = item.State;
                dr["Zip"] = item.Zip;
                dr["Country"] = item.Country;
                dr["Phone"] = item.Phone;
                dr["Email"] = item.Email;
                dr["Custom1"] = item.Custom1;
                dr["Custom2"] = item.Custom2;
                dr["VerifiedAddress"] = item.IsVerified;

                dt.Rows.Add(dr);
            }

            return dt;
        }

        /// <summary>
        /// CreateContactInfo reads row 0, so the result always has exactly one row, with every text
        /// field null when the input table is empty. IsDuplicate is fixed to false, and verified
        /// becomes IsVerified.
        /// </summary>
        public static DataTable Normilize(DataTable table, bool verified = false)
        {
            var contact = CreateContactInfo(table, false, verified);
            return ListContactInfoToDataTable(new List<ContactInfo> { contact });
        }
    }
}
