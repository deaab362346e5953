namespace ZalvoVo.Desktop.Features.Staff.Pay;

/// <summary>How a person's pay is worked out, read from <c>pay_type</c>.</summary>
public enum PayBasis { Unknown, Monthly, Daily, Hourly }
