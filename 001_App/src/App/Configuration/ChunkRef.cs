/*
 * Immutable value holding a byte buffer with offset, length, live flag and limit.
 */
namespace App.Configuration;
/// <summary>
/// Limit is -1 when a caller leaves it out.
/// </summary>
public readonly record struct ChunkRef(byte[] Data, long Offset, long Length, bool IsLive, long Limit = -1L);
