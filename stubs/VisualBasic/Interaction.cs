// Stand-in for Microsoft.VisualBasic.Interaction: only AppActivate, which LOOKMR calls.
// There are no Windows windows here to bring to the front, so it does nothing.
namespace Microsoft.VisualBasic
{
    public static class Interaction
    {
        public static void AppActivate(string Title) { }
    }
}
