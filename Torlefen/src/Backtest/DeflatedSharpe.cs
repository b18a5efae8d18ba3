namespace Torlefen.Backtest;

/// <summary>
/// Bailey and De Prado's deflated Sharpe ratio of a backtest: the probability that its Sharpe reflects skill
/// once the number of alternatives tried before it has been counted - multiple testing, non-normal returns, and
/// all. It is the Probabilistic Sharpe using the expected maximum of a search across those alternatives as its
/// hurdle.
/// </summary>
/// <param name="Sharpe">The observed Sharpe, per period.</param>
/// <param name="Benchmark">The Sharpe the search is judged against.</param>
/// <param name="Observations">The number of return observations - days, for a daily backtest.</param>
/// <param name="Skewness">The return skewness.</param>
/// <param name="Kurtosis">The return kurtosis, non-excess, so 3 for normal returns.</param>
/// <param name="Trials">The number of candidate Sharpes drawn from.</param>
/// <param name="SharpeVariance">The variance of those candidates' Sharpes, across them.</param>
/// <param name="Value">The deflated Sharpe, which is also the Probabilistic Sharpe against the expected maximum.</param>
public sealed record DeflatedSharpe(
    double Sharpe,
    double Benchmark,
    int Observations,
    double Skewness,
    double Kurtosis,
    int Trials,
    double SharpeVariance,
    double Value);
