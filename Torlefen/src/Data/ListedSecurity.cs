using System.Text.RegularExpressions;

namespace Torlefen.Data
{
    /// <summary>One listed security. <see cref="IsExcluded"/> is true for ETFs, test issues and
    /// names matching the not-common-stock pattern of <see cref="NasdaqTraded"/>.</summary>
    public sealed record ListedSecurity(string Symbol,
                                        string Name,
                                        string Exchange,
                                        bool IsEtf,
                                        bool IsTest,
                                        string FinancialStatus)
    {
        /// <summary>
        /// The pattern is fetched again on every IsExcluded read; the record does not keep its own
        /// copy.
        /// </summary>
        static Regex NotCommon() => NasdaqTraded.NotCommonPattern();

        /// <summary>
        /// Any one of the three conditions is enough to exclude the security; FinancialStatus plays
        /// no part.
        /// </summary>
        public bool IsExcluded => IsEtf || IsTest || NotCommon().IsMatch(Name);
    }
}
