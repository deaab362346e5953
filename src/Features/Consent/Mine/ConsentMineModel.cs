using System.Text.Json.Serialization;

namespace ZalvoVo.Desktop.Features.Consent.Mine;

/// <summary>
/// One parental consent form the account has been sent, and what has come of it.
/// </summary>
public sealed class MyConsentForm
{
    [JsonPropertyName("recipientId")] public string RecipientId { get; set; } = "";
    [JsonPropertyName("formId")] public string FormId { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("body")] public string Body { get; set; } = "";

    // Fields may arrive in either camelCase or snake_case; the alias
    // properties further down fill these when the other spelling is used.
    [JsonPropertyName("signedAt")] public string? SignedAt { get; set; }
    [JsonPropertyName("declinedAt")] public string? DeclinedAt { get; set; }
    [JsonPropertyName("childName")] public string? ChildName { get; set; }
    [JsonPropertyName("deadline")] public string? Deadline { get; set; }
    /// <summary>
    /// The camelCase alias only ever sets true, so when both spellings arrive and disagree, the
    /// result depends on their order in the JSON.
    /// </summary>
    [JsonPropertyName("requires_signature")] public bool RequiresSignature { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    /// <summary>
    /// For created_at, signature_name and decline_reason the snake spelling is primary, so it wins
    /// over the camelCase alias.
    /// </summary>
    [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }
    [JsonPropertyName("signature_name")] public string? SignatureName { get; set; }
    [JsonPropertyName("decline_reason")] public string? DeclineReason { get; set; }

    /// <summary>The other spelling of each field: write-only, filling the primary
    /// property when it is still empty. Always read back as null.</summary>
    [JsonPropertyName("recipient_id")] public string? RecipientIdSnake { get => null;
        // When both spellings are present, camelCase wins for recipientId, formId, signedAt,
        // declinedAt and childName. Its setter always writes, while the snake one only fills a
        // gap.
        set { if (string.IsNullOrEmpty(RecipientId) && value != null) RecipientId = value; } }
    [JsonPropertyName("form_id")] public string? FormIdSnake { get => null;
        set { if (string.IsNullOrEmpty(FormId) && value != null) FormId = value; } }
    [JsonPropertyName("signed_at")] public string? SignedAtSnake { get => null;
        // Only null counts as empty here, unlike the id fields, so an empty string from the
        // primary spelling is kept.
        set { if (SignedAt == null) SignedAt = value; } }
    [JsonPropertyName("declined_at")] public string? DeclinedAtSnake { get => null;
        set { if (DeclinedAt == null) DeclinedAt = value; } }
    [JsonPropertyName("child_name")] public string? ChildNameSnake { get => null;
        set { if (ChildName == null) ChildName = value; } }
    [JsonPropertyName("requiresSignature")] public bool? RequiresSignatureCamel { get => null;
        set { if (value == true) RequiresSignature = true; } }
    [JsonPropertyName("createdAt")] public string? CreatedAtCamel { get => null;
        set { if (CreatedAt == null) CreatedAt = value; } }
    [JsonPropertyName("signatureName")] public string? SignatureNameCamel { get => null;
        set { if (SignatureName == null) SignatureName = value; } }
    [JsonPropertyName("declineReason")] public string? DeclineReasonCamel { get => null;
        set { if (DeclineReason == null) DeclineReason = value; } }

    /// <summary>Signed once a signing time is present.</summary>
    [JsonIgnore] public bool IsSigned => !string.IsNullOrWhiteSpace(SignedAt);
    /// <summary>
    /// A signing time wins, so a form carrying both times is signed, not declined.
    /// </summary>
    [JsonIgnore] public bool IsDeclined => !IsSigned && !string.IsNullOrWhiteSpace(DeclinedAt);
    [JsonIgnore] public bool IsWaiting => !IsSigned && !IsDeclined;

    /// <summary>True when the server's status reads "closed", in any case.</summary>
    [JsonIgnore] public bool IsClosed => string.Equals(Status, "closed", StringComparison.OrdinalIgnoreCase);

    /// <summary>A form still waiting for an answer and not closed.</summary>
    [JsonIgnore] public bool NeedsAction => IsWaiting && !IsClosed;
}

/// <summary>
/// What <c>/consent-forms/mine</c> hands back.
/// </summary>
public sealed class ConsentMineResponse
{
    /// <summary>
    /// A reply without "forms" leaves an empty list.
    /// </summary>
    [JsonPropertyName("forms")] public List<MyConsentForm> Forms { get; set; } = new();
}

/// <summary>
/// The server's answer to a consent POST.
/// </summary>
public sealed class ConsentAnswerResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("alreadySigned")] public bool AlreadySigned { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
}
