/*
 * Holds the five contact fields that are read from and written to the registration XML.
 */
namespace DorteBex
{
    public class RegistrationForm
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string CompanyName { get; set; }
        public string Email { get; set; }
        public string Telephone { get; set; }
    }
}
