/*
 * Two ways to mix materials: tiles or dual.
 */
using System.Threading.Channels;
namespace WoTFileReader.Replay;
public enum MaterialMixKind { Tiles, Dual }
