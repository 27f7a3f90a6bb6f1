// Stand-in for the hidden string table of 002_C1LicenseActivation. The shipped program reads the
// texts that its code hides behind these ids from a table of its own; they stay hidden, so this
// stand-in holds no text and no table, and answers string.Empty for every id.
internal static class StringResolver
{
    internal static string LookupString(int id)
    {
        return string.Empty;
    }
}
