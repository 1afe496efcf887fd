/// <summary>
/// Transforms the bytes of a response within the given context.
/// </summary>
internal delegate byte[] ResponseFilter(ResponseContext context, byte[] data);
