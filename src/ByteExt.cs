/*
 * Joins two byte arrays into a new array, with a's bytes first and then b's.
 */
using System;

namespace CyreZo;

static class ByteExt
{
    internal static byte[] Concat(this byte[] a, byte[] b)
    {
        var r = new byte[a.Length + b.Length];
        Buffer.BlockCopy(a, 0, r, 0, a.Length);
        Buffer.BlockCopy(b, 0, r, a.Length, b.Length);
        return r;
    }
}
