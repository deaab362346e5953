namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Attendance;

/// <summary>What a calendar cell stands for: a day outside the term, a school day, a PD day,
/// a half-term day or a day still to come.</summary>
public enum DayKind { Blank, Session, PdDay, HalfTerm, Future }

/// <summary>How a school day reads from its marks and the child's timetable.</summary>
public enum DayTone { Present, Late, Absent, Expected, NoRecord, NoDataToday, NotTimetabled }
