using System.Threading.Channels;
using WoTFileReader.Chunks;
namespace WoTFileReader.Replay;
/// <summary>
/// Always is 0, the switch an unset value gets.
/// </summary>
public enum MapTerrainSwitch
{
    Always,
    WithPart,
    WithEvent,
}
public enum TreeShape { Conifer, Crown, Bush, Trunk }
