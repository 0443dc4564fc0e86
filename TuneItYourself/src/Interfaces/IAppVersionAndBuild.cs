/*
 * Four string accessors: app code, version number, build number, display version.
 */
namespace TuneItYourself.Interfaces
{
    public interface IAppVersionAndBuild
    {
        string GetAppCode();
        string GetVersionNumber();
        string GetBuildNumber();
        string GetDisplayVersion();
    }
}
