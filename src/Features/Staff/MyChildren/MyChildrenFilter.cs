namespace ZalvoVo.Desktop.Features.Staff.MyChildren;

/// <summary>The chips over the cards: everyone, those marked in today, those with an allergy or medication.</summary>
public enum MyChildrenFilter { All, InToday, Alerts }

/// <summary>The colour of a card's attendance pill.</summary>
public enum MyChildTone { Neutral, Ok, Warn, Err, Teal }
