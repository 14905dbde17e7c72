namespace WelbeTec.Service.Control;

/// <summary>
/// Owns the one-byte framing between the service and the response-only diagnostic transport.
/// </summary>
internal static class StudioServiceSnapshotAcknowledgement
{
    internal const byte Value = 0x06;

    /// <summary>
    /// Requires exactly one acknowledgement byte after the service response has been sent; the
    /// client then expects the end of the stream.
    /// </summary>
    internal static async Task ReadAsync(Stream stream, Func<bool> hasTrailingBytes, CancellationToken token)
    {
        byte[] receipt = new byte[1];
        // A single read is used; a zero return from a closed stream, or any other byte, is
        // rejected.
        int count = await stream.ReadAsync(receipt, token);
        // hasTrailingBytes catches a client that sent more than the one acknowledgement byte.
        if (count != 1 || receipt[0] != Value || hasTrailingBytes())
            throw new InvalidDataException("The diagnostic transport receipt is invalid.");
    }
}
