using AddressValidation.DataLayer;
using AddressValidation.DataLayer.Entities;
using System;

namespace Example
{
    /// <summary>
    /// Rebuilds dbo.Contact with the sample contacts, adds the contact given on the command line
    /// (first name, last name, city) and prints all contacts, then the first page of two.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            ContactDbManager.InitMasterTable();
            ContactDbManager.AddContact(new ContactInfo { FirstName = args[0], LastName = args[1], City = args[2] });

            Console.WriteLine("All contacts:");
            ContactDbManager.GetContacts().ForEach(Print);
            Console.WriteLine("Page of two from the start:");
            ContactDbManager.GetContacts(0, 2).ForEach(Print);
        }

        private static void Print(ContactInfo c)
        {
            Console.WriteLine($"{c.FirstName} {c.LastName}, {c.City}, verified: {c.IsVerified}, duplicate: {c.IsDuplicate}");
        }
    }
}
