/*
 * Holds one term-dates record in the JSON shape, with each property bound to a snake_case field
 * name; Id defaults to an empty string and every other field is nullable, so an absent field
 * simply stays null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using ZalvoVo.Desktop.Core;

namespace ZalvoVo.Desktop.Features.Admin.TermDates;

/// <summary>
/// One row of term dates. The dates arrive as yyyy-MM-dd strings.
/// </summary>
public sealed class TermDateRow
{
    [JsonPropertyName("id")]              public string Id { get; set; } = "";
    [JsonPropertyName("academic_year")]   public int? AcademicYear { get; set; }
    [JsonPropertyName("term_name")]       public string? TermName { get; set; }
    /// <summary>
    /// TermMath.Parse turns these into DateOnly values and gives null for anything shorter than ten
    /// characters or not in that form.
    /// </summary>
    [JsonPropertyName("start_date")]      public string? StartDate { get; set; }
    [JsonPropertyName("end_date")]        public string? EndDate { get; set; }
    [JsonPropertyName("half_term_start")] public string? HalfTermStart { get; set; }
    [JsonPropertyName("half_term_end")]   public string? HalfTermEnd { get; set; }
    [JsonPropertyName("pd_days")]         public List<string>? PdDays { get; set; }
}
