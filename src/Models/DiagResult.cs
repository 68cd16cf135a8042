/*
 * Holds the outcome of a connection diagnostic.
 */
namespace JaldeZa.Models;

public record DiagResult(
    bool TunnelAlive,
    bool NlReachable,
    bool TunAdapterUp,
    string ExitIp,
    string ExitCountry,
    bool ExitIpIsNl,
    bool ExitIpChanged,
    string Summary,
    string Error);
