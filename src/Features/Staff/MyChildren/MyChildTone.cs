namespace ZalvoVo.Desktop.Features.Staff.MyChildren;

/// <summary>The colour of a child's status badge in the staff strip.</summary>
public enum MyChildTone { Neutral, Teal, Ok, Warn, Err }
