/// <summary>
/// Five values; Lobby groups group chat by these and passes the numeric value to ToBriefing.
/// </summary>
public enum Species
{
    koe,
    kip,
    schaap,
    hond,
    kat
}
