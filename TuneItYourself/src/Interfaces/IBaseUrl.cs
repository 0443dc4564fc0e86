/*
 * Single method returning a base URL as a string.
 */
namespace TuneItYourself.Interfaces
{
    public interface IBaseUrl
    {
        string Get();
    }
}
