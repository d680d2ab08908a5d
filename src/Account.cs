/*
 * Base account type that holds a name, a description and whether the account is local or in a
 * domain; only the name can be read back.
 */
namespace CheckAdmin
{
    public class Account
    {
        protected string name = "";
        protected string description = "";
        protected LocationType location;

        public Account(string _name, string _description, LocationType _location)
        {
            name = _name;
            description = _description;
            location = _location;
        }
        public string Name { get { return name; } }
    }
}
