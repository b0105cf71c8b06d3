/*
 * Declares a static class in SharedResources.Scripts that has no members.
 */
namespace SharedResources.Scripts
{
    public static class XboxHelperMethods
    {
    }
}
