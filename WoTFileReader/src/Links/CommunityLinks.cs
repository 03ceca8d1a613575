/*
 * Holds two constant link strings, one for a community chat invite and one for a donation page.
 */
namespace WoTFileReader.Links;
public static class CommunityLinks
{
    public const string Discord = "https://chat.example/invite/community";
    public const string BuyMeACoffee = "https://donate.example/project";
}
