namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;

/// <summary>One day on the mood curve: the day's average score (1–5), how many observations and
/// check-ins it is made of, and the sentence that says so.</summary>
public sealed record MoodPoint(DateOnly Day, double Score, int Observations, int Checkins, string Description);
