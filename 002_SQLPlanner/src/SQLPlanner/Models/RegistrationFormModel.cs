/*
 * Registration form fields plus an EULA acceptance flag; the strings have no initializers and
 * start null, and the flag starts false.
 */
namespace SQLPlanner.Models
{
    public class RegistrationFormModel
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public string Phone { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public bool EulaAccepted { get; set; }
    }
}
