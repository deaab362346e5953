namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Care;

/// <summary>Where one consent question stands (see <see cref="ConsentItem.State"/>).</summary>
public enum ConsentState { Unanswered, No, Expired, Yes }
