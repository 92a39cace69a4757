/*
 * Holds a status constant and a details text that starts as OK.
 */
namespace VisualPathBuilderLib
{
    public class PathBuildResult
    {
        const int OK = 1;

        private string m_details = "OK";
    }
}
