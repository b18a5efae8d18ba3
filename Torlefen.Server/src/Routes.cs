/*
 * Records holding account, position and pending-action figures for display, with derived values
 * such as equity, net result against flows, percentage gains and euro conversion.
 */
using System;
using Torlefen.Trading;

namespace Torlefen.Server;
internal sealed record AccountCard(Guid Id,string Name,string Broker,string Environment,string Currency,decimal Cash,decimal Invested,decimal InvestedEur,int Holdings,decimal Realized,decimal Unrealized,decimal Fees,decimal Flows,AccountState State,decimal Rate){
  public decimal Equity=>Cash+Invested;
  /// <summary>
  /// Any broker other than "alpaca" falls into the second label, here and in Short.
  /// </summary>
  public string Kind=>Broker=="alpaca"?"Azioni USA":"Crypto";
  public string Short=>Broker=="alpaca"?"Alpaca":"OKX";
  public decimal Result=>Equity-Flows;
  /// <summary>
  /// Flows of zero or less give 0 rather than dividing; e.g. Equity 1100 and Flows 1000 give 10.
  /// </summary>
  public decimal Percent=>Flows>0?Result/Flows*100m:0m;
  /// <summary>
  /// Divides by Rate, so 110 at Rate 1.1 gives 100; EUR accounts and a non-positive Rate return the
  /// amount unchanged.
  /// </summary>
  public decimal Eur(decimal amount){return Currency=="EUR"||Rate<=0?amount:amount/Rate;}
}
internal sealed record PositionRow(Guid AccountId,string Broker,string Symbol,string Name,string Strategy,decimal Quantity,decimal Average,decimal Last,decimal? Stop,string Currency,DateTimeOffset OpenedAt,decimal ValueEur,decimal ResultEur){
  /// <summary>
  /// Average 50 and Last 55 give 10; a zero Average gives 0.
  /// </summary>
  public decimal Percent=>Average==0?0m:(Last/Average-1m)*100m;
}
internal sealed record PendingRow(string Action,string Subject,string Where,string Level,string Status,bool Waiting);
