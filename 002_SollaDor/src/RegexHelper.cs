namespace SollaDor
{
    using System.Text.RegularExpressions;

    public static class RegexHelper
    {
        /// <summary>
        /// Rewrites the first match of the pattern with the replacement ("GalbeTor-3" with
        /// "GalbeTor-(\d+)" and "${1}" gives "3"); "" when nothing matches.
        /// </summary>
        public static string MatchAndReplace(string input, string pattern, string replacement)
        {
            Match match = Regex.Match(input, pattern);
            return match.Success ? match.Result(replacement) : "";
        }
    }
}
