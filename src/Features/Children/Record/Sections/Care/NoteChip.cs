namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Care;

/// One line on a heads-up card. Kept to a label and two flags: which icon it draws and how loud
/// it is live in the view next to the lookup that picks them.
public sealed record NoteChip(string Label, bool IsWarn, bool IsOk);
