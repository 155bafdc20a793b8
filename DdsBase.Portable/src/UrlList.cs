/*
 * Holds support URL type names that GetSupportUrl inserts as the first label of its host.
 */
namespace DdsBase.Portable
{
  public static class UrlList
  {
    public const string Support = "support";
    public const string Terms = "terms";
    public const string RightNow = "rightnow";
    public const string Register = "register";
    public const string Recovery = "recovery";
  }
}
