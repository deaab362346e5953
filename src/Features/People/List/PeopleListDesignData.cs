/*
 * Builds a fixed PeopleListSnapshot of made-up people, brands and locations for previewing the
 * People directory without a server. Build first creates the brand and location lists. A local Add
 * helper then appends one HubPerson per call, using a counter shared across calls to derive each
 * user id and to stagger creation times. When the caller is not an admin, the result is cut down
 * afterwards to one brand's rows, with no brand list and only that brand's locations.
 */
using ZalvoVo.Desktop.Features.People.List;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.People.List;

/// <summary>
/// Design-time data for the People directory: two dozen fictional people
/// across three fictional brands and four locations.
/// </summary>
internal static class PeopleListDesignData
{
    /// <summary>
    /// People, locations and brands all reuse these three ids, so brand filters that compare
    /// BrandId, such as BrandOption.Matches, find matching rows.
    /// </summary>
    private const string BrandA = "d0000000-0000-0000-0000-00000000000a";
    private const string BrandB = "d0000000-0000-0000-0000-00000000000b";
    private const string BrandC = "d0000000-0000-0000-0000-00000000000c";

    /// <summary>
    /// ownBrandId is read only when admin is false; a null value then falls back to BrandA.
    /// </summary>
    public static PeopleListSnapshot Build(bool admin, string? ownBrandId)
    {
        var brands = new List<HubBrand>
        {
            new() { Id = BrandA, Name = "Eltador Education Group" },
            new() { Id = BrandB, Name = "Sendsory" },
            new() { Id = BrandC, Name = "Re:Link" },
        };
        var locations = new List<PeopleListLocation>
        {
            new() { Id = "l-willow",  BrandId = BrandA, Name = "Willow Room" },
            new() { Id = "l-maple",   BrandId = BrandA, Name = "Maple House" },
            new() { Id = "l-harbour", BrandId = BrandB, Name = "Harbour Road" },
            new() { Id = "l-orchard", BrandId = BrandC, Name = "Orchard Centre" },
        };

        // A fixed reference instant keeps every CreatedAt value the same from run to run instead
        // of drifting with the clock.
        var now = new DateTimeOffset(2026, 9, 29, 9, 0, 0, TimeSpan.Zero);
        var people = new List<HubPerson>();
        // Add captures this counter and increments it before use, so the first person gets 1. The
        // D12 format pads it to twelve digits, giving an id ending in 000000000001.
        var n = 0;

        // The defaults describe an active person who has finished setup without MFA. Terminal
        // entries pass setup: null to leave setup unknown. Roles ends up as the given role
        // followed by any extraRoles, in that order.
        void Add(
            string name, string email, string role, string? brand, string? loc,
            string status = "active", bool? setup = true, bool mfa = false,
            string? twoFa = null, string? job = null, int daysAgo = 30,
            params string[] extraRoles)
        {
            // CreatedAt also subtracts n hours, so people added with the same daysAgo still get
            // distinct times. For example, the third person, with daysAgo 301, is created 301 days
            // and 3 hours before the reference instant.
            n++;
            people.Add(new HubPerson
            {
                UserId = $"d0000000-0000-0000-0000-{n:D12}",
                FullName = name,
                Email = email,
                BrandId = brand,
                LocationId = loc,
                Status = status,
                HasCompletedSetup = setup,
                MfaRequired = mfa,
                Parent2faMethod = twoFa,
                JobTitle = job,
                CreatedAt = now.AddDays(-daysAgo).AddHours(-n),
                Roles = new[] { role }.Concat(extraRoles).ToList(),
            });
        }

        // Brand A — flagship group, most staff.
        Add("Priya Raman", "priya.raman@eltador.group", "admin", BrandA, "l-willow", mfa: true, job: "Operations Director", daysAgo: 410, extraRoles: new[] { "staff" });
        Add("Tom Okafor", "tom.okafor@eltador.group", "support", BrandA, null, mfa: true, job: "Support Lead", daysAgo: 388);
        Add("Hannah Price", "hannah.price@eltador.group", "hr", BrandA, "l-maple", mfa: true, job: "People & HR Partner", daysAgo: 301);
        Add("Amelia Hart", "amelia.hart@eltador.group", "staff", BrandA, "l-willow", mfa: true, job: "Room Leader", daysAgo: 240);
        Add("Oliver Khan", "oliver.khan@eltador.group", "staff", BrandA, "l-maple", mfa: true, job: "Early Years Practitioner", daysAgo: 198);
        Add("Grace Wilson", "grace.wilson@eltador.group", "staff", BrandA, "l-willow", status: "inactive", mfa: true, job: "Apprentice", daysAgo: 520);

        // Brand B — SEN specialist.
        Add("Rhys Evans", "rhys.evans@eltador.group", "staff", BrandB, "l-harbour", mfa: true, job: "SEN Teaching Assistant", daysAgo: 150);
        Add("Maya Chen", "maya.chen@eltador.group", "staff", BrandB, "l-harbour", job: "Deputy Manager", daysAgo: 96);

        // Brand C — small youth provider.
        Add("Kwame Mensah", "kwame.mensah@eltador.group", "staff", BrandC, "l-orchard", mfa: true, job: "Youth Worker", daysAgo: 12);

        // Kitchen, who run a service but sit in no learner group.
        Add("Isla Robertson", "isla.robertson@eltador.group", "staff", BrandA, "l-maple", mfa: true, job: "Cook", daysAgo: 3);

        // Parents across brands — the biggest group.
        Add("Sophie Turner-Hall", "sophie.th@example.com", "parent", BrandA, null, setup: true, twoFa: "sms", daysAgo: 220);
        Add("Daniel Novak", "d.novak@example.com", "parent", BrandA, null, setup: true, twoFa: "totp", daysAgo: 205);
        Add("Aisha Begum", "aisha.begum@example.com", "parent", BrandA, null, status: "pending", setup: false, daysAgo: 2);
        Add("Liam O'Connor", "liam.oconnor@example.com", "parent", BrandB, null, twoFa: "email", daysAgo: 133);
        Add("Zara Ahmed", "zara.ahmed@example.com", "parent", BrandB, null, twoFa: "none", daysAgo: 77);
        Add("Ben Carter", "ben.carter@example.com", "parent", BrandA, null, status: "pending", setup: false, daysAgo: 1);
        Add("Chloe Martin", "chloe.martin@example.com", "parent", BrandC, null, twoFa: "sms", daysAgo: 61);
        Add("Ethan Brooks", "ethan.brooks@example.com", "parent", BrandA, null, twoFa: "none", daysAgo: 44);
        Add("Nadia Kowalski", "nadia.k@example.com", "parent", BrandA, null, twoFa: "sms", daysAgo: 19);

        // Externals — professionals with scoped access.
        Add("Dr Felix Grant", "felix.grant@example.org", "external", BrandA, null, twoFa: "totp", job: "Educational Psychologist", daysAgo: 88);
        Add("Ruth Adeyemi", "ruth.adeyemi@example.org", "external", BrandB, null, status: "pending", setup: false, job: "Speech and Language Therapist", daysAgo: 5);

        // Terminals — kiosk accounts.
        Add("Willow Room entrance", "terminal.willow@eltador.group", "terminal", BrandA, "l-willow", setup: null, daysAgo: 260);
        Add("Harbour Road reception", "terminal.harbour@eltador.group", "terminal", BrandB, "l-harbour", setup: null, daysAgo: 140);

        // One unassigned invitation, so the "no brand" filter has work to do.
        Add("Jordan Blake", "jordan.blake@example.com", "parent", null, null, status: "pending", setup: false, daysAgo: 0);

        // Non-admins only ever see their own brand and its staff-level roles.
        if (!admin)
        {
            // Falls back to BrandA when no own brand is given.
            var own = ownBrandId ?? BrandA;
            // A person is removed if any of their roles is admin, support or hr, even when they
            // also hold staff. The entry with a null BrandId never equals own, so the unassigned
            // invitation drops out as well.
            people = people
                .Where(p => p.BrandId == own && !p.Roles.Any(r => r is "admin" or "support" or "hr"))
                .ToList();
            // The brand list is emptied for non-admins, which leaves them no other brand to pick.
            brands = new List<HubBrand>();
            // Locations are narrowed to the same brand as the people.
            locations = locations.Where(l => l.BrandId == own).ToList();
        }

        // The lists go into the snapshot as built, with no copying.
        return new PeopleListSnapshot
        {
            People = people,
            Brands = brands,
            Locations = locations,
        };
    }
}
