using ScumDBTool.Models;

namespace ScumDBTool.Services.LogParsing;

/// <summary>
/// Parser-Strategie für einen Log-Channel (Dateiname bis zum letzten '_').
/// </summary>
public interface ILogParser
{
    bool CanHandleChannel(string channel);
    IEnumerable<LogEvent> ParseLine(string channel, string file, int lineIndex, string line);
}
