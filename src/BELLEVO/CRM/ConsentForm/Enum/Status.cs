/*
 * Two states; Active is the enum's default, with value zero.
 */
namespace BELLEVO.CRM.ConsentForm.Enum
{
    public enum Status
    {
        Active,
        Inactive
    }
}
