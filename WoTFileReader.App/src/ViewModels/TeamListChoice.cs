using WoTFileReader.Settings;

namespace WoTFileReader.App.ViewModels;

// One entry in the team-list menu: the cycle step, its glyph and tooltip.
public sealed record TeamListChoice(TeamListMode Mode, string Glyph, string Tip);
