/*
 * Object categories: data entry, report, function or dashboard.
 */
namespace PellaTia
{
    public enum LantadexObjectType
    {
        DataEntry,
     Report,
    Function,
    Dashboard
    }
}
