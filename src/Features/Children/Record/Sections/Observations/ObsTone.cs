namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;

/// <summary>The colours the observation screens give a mood, a zone or a session.</summary>
public enum ObsTone { Teal, Ok, Warn, Err, Neutral }
