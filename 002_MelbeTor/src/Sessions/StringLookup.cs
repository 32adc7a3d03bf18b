namespace Sessions
{
    /// <summary>
    /// The strings of the Sessions code stay hidden by the project's rule: nothing here decodes
    /// them, and there is no table. GetString gives back the id as text, so SessionOwnerResolver
    /// compiles and runs, and the look-ups that rest on those strings stay short of working.
    /// </summary>
    internal static class StringLookup
    {
        public static string GetString(int id)
        {
            return id.ToString();
        }
    }
}
