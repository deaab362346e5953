/*
 * Extends HomeSnapshot with the lists and stats that make up an admin's home data, and only
 * carries values without doing any work itself.
 */
using System.Collections.Generic;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.Features.Staff.MyChildren;
using ZalvoVo.Desktop.Features.Panic;

namespace ZalvoVo.Desktop.Features.Home;

public sealed class AdminSnapshot : HomeSnapshot
{
    public List<HomeSupportThread> Support { get; set; }

    public List<HomeConsentForm> Consent { get; set; }

    public List<HomeAbsenceRequest> PendingAbsence { get; set; }

    public List<PanicAlertRow> Panics { get; set; }

    public List<HubChild> Children { get; set; }

    public List<MyChildMark> Marks { get; set; }

    public List<HomeStaffMark> StaffMarks { get; set; }

    public List<HomeTermDate> Terms { get; set; }

    /// <summary>
    /// Only Stats starts with an instance; every list property stays null until something assigns
    /// it, so readers must check those lists before use.
    /// </summary>
    public HomeAdminStats Stats { get; set; } = new HomeAdminStats();
}
