// Stand-in of the CodePlex client library: the release states of a CodePlex release.
namespace CodePlex.WebServices.Client
{
    public enum ReleaseStatus
    {
        Planning,
        Alpha,
        Beta,
        Stable
    }
}
