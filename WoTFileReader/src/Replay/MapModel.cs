/*
 * Four tree shape kinds, from Conifer to Trunk.
 */
using System.Threading.Channels;
using WoTFileReader.Chunks;
namespace WoTFileReader.Replay;
public enum TreeShape { Conifer, Crown, Bush, Trunk }
