/*
 * A three-state result for a chunk read: Ok, Incomplete or Error.
 */
using System.Runtime.CompilerServices;
namespace WoTFileReader.Chunks;
public enum ReadStatus
{
    Ok,
    Incomplete,
    Error,
}
