/*
 * Enumeration with no named members; the tests return its default value.
 */
namespace EVVETIA.GEN.Tools
{
    public enum eSymelorLanguages
    {
    }
}
