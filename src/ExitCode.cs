/*
 * Names integer status codes 0 through 5, with Ok as 0.
 */
namespace NoahNetworkTool;

internal enum ExitCode
{
    Ok = 0,
    PingError = 1,
    NoahError = 2,
    OptionError = 3,
    InternalError = 4,
    OneInstanceOfNoah = 5
}
