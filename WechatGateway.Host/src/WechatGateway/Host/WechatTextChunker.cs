namespace WechatGateway.Host;

public static class WechatTextChunker
{
    public const int MaximumChunkCharacters = 1_800;
    public const int MaximumChunkCount = 100;

    // Reserve space for the marker and a generous lower bound for surrogate
    // and boundary handling. Never split a UTF-16 pair across chunks.
    private const int ChunkBodyCharacters = 1_700;

    public static IReadOnlyList<string> Split(string text)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        // Short text is returned as is, with no numbering marker.
        if (text.Length <= MaximumChunkCharacters) return [text];

        var parts = new List<string>();
        var position = 0;
        while (position < text.Length)
        {
            var length = Math.Min(ChunkBodyCharacters, text.Length - position);
            // Steps back one character when the cut would fall between a surrogate pair.
            if (position + length < text.Length &&
                char.IsHighSurrogate(text[position + length - 1]) &&
                char.IsLowSurrogate(text[position + length]))
            {
                length--;
            }

            var preferredBreak = FindPreferredBreak(text, position, length);
            // A whitespace break found in the last 35% of the window shortens a chunk that more
            // text follows; otherwise the hard cut stands.
            if (preferredBreak > 0 && position + length < text.Length) length = preferredBreak;

            parts.Add(text.Substring(position, length));
            position += length;
            // Checked after adding, so the exception fires once a 101st chunk is produced.
            if (parts.Count > MaximumChunkCount)
            {
                throw new ArgumentException(
                    $"Text requires more than {MaximumChunkCount} WeChat messages.",
                    nameof(text));
            }
        }

        var count = parts.Count;
        // Example: 3,500 characters with no whitespace give two bodies of 1,700 and 100, sent as
        // 【1/2】 and 【2/2】.
        return parts
            .Select((body, index) => $"【{index + 1}/{count}】\n{body}")
            .ToArray();
    }

    private static int FindPreferredBreak(string text, int position, int length)
    {
        // For a 1,700-character window this is 1,105, so no chunk is cut shorter than that at a
        // break.
        var minimumUsefulLength = (int)(length * 0.65);
        for (var offset = length - 1; offset >= minimumUsefulLength; offset--)
        {
            var character = text[position + offset];
            if (char.IsWhiteSpace(character))
            {
                // The break character stays at the end of the current chunk.
                return offset + 1;
            }
        }

        return 0;
    }
}
