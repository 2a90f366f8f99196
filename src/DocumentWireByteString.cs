/*
 * Wraps UTF-8 bytes as a ByteString without copying; empty maps to ByteString.Empty.
 */
namespace Lorrovex.Nexus.Wire.Clients;

using System;
using Google.Protobuf;

internal static class DocumentWireByteString
{
    public static ByteString FromUtf8(ReadOnlyMemory<byte> utf8) =>
        utf8.IsEmpty ? ByteString.Empty : UnsafeByteOperations.UnsafeWrap(utf8);
}
