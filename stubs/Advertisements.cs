// Stand-in for Unity's ads (namespace UnityEngine.Advertisements): the game only imports the
// namespace, and this one empty type lets that compile. No ad is shown here.
namespace UnityEngine.Advertisements
{
    public static class Advertisement
    {
    }
}
