/*
 * Defines the two IPSIO query kinds, ID and REV, carrying no other data.
 */
namespace sydaZo.IPSIO
{
    public enum IPSIOQueryType
    {
        ID,
        REV
    }
}
