/*
 * Tells whether an account belongs to the local machine or to a domain.
 */
namespace CheckAdmin
{
    public enum LocationType
    {
        localAccount,
        domainAccount
    }
}
