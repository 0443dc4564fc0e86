/*
 * One parameterless method that applies a custom density setting.
 */
namespace TuneItYourself.Interfaces
{
    public interface IDeviceDensity
    {
        void SetCustomDensity();
    }
}
