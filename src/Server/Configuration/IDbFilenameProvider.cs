/*
 * Supplies a single path string through GetPath, which takes no inputs.
 */
namespace Server.Configuration
{
    public interface IDbFilenameProvider
    {
        string GetPath();
    }
}
