/*
 * One enumeration naming two chunks, FirstChunk = 0 and SecondChunk = 1.
 */
using System.Runtime.CompilerServices;
namespace WoTFileReader;
public enum Chunk
{
    FirstChunk,
    SecondChunk,
}
