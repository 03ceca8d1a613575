/*
 * The app's four color themes, with Dark as the zero default.
 */
namespace WoTFileReader.Theming;
public enum AppTheme
{
    Dark,
    Light,
    Astolfo,
    Miku,
}
