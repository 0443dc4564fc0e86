/*
 * Two ordering options with fixed values: 0 for recent, 1 for alphanumeric.
 */
namespace TuneItYourself.Enums
{
    public enum SavedTuneSortMethods
    {
        Recent = 0,
        Alphanumeric = 1
    }
}
