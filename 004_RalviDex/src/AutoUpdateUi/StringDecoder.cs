using System.Globalization;

namespace AutoUpdateUi
{
    /// <summary>
    /// The product's hidden strings are looked up by their number. By the project's rule they stay
    /// hidden: nothing here decodes them, and ReadString gives back the number itself as text, so its
    /// callers compile and run while the jobs that need the real text stay short of it.
    /// </summary>
    internal static class StringDecoder
    {
        public static string ReadString(int id)
        {
            return id.ToString(CultureInfo.InvariantCulture);
        }
    }
}
