/*
 * Carries one contact between callers and the database layer, with the same fields as the Contact
 * table. IsVerified is nullable to match its NULL-able column, while IsDuplicate is not.
 */
namespace AddressValidation.DataLayer.Entities
{
    public class ContactInfo
    {
        public int Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Country { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string Custom1 { get; set; }
        public string Custom2 { get; set; }
        public bool IsDuplicate { get; set; }
        public bool? IsVerified { get; set; }
    }
}
