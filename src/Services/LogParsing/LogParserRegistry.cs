namespace ScumDBTool.Services.LogParsing;

/// <summary>
/// Delegiert nach Channel an passende Parser-Strategien.
/// Damit bleibt der eigentliche Import/Viewer stabil, wenn du neue Kategorien hinzufügst.
/// </summary>
public sealed class LogParserRegistry
{
    /// <summary>
    /// The parsers are copied once, so later changes to the source sequence are not seen.
    /// </summary>
    private readonly List<ILogParser> _parsers;

    public LogParserRegistry(IEnumerable<ILogParser> parsers)
    {
        _parsers = parsers.ToList();
    }

    /// <summary>
    /// Returns every parser that accepts the channel, in registration order, evaluated lazily. The
    /// result may be empty.
    /// </summary>
    public IEnumerable<ILogParser> GetParsers(string channel)
        => _parsers.Where(p => p.CanHandleChannel(channel));
}
