using System.Text.Json.Serialization;
using ZalvoVo.Desktop.Core.Localization;
using Material.Icons;

namespace ZalvoVo.Desktop.Features.DataRights;

/// <summary>One data right a person can exercise. The letter goes into the request's reference
/// (<c>DR-&lt;letter&gt;-XXXXXX</c>) so the kind can be read back from the thread.</summary>
public sealed class RightDefinition
{
    private RightDefinition(char letter, string code, MaterialIconKind icon)
    {
        Letter = letter;
        Code = code;
        Icon = icon;
    }

    public char Letter { get; }
    public string Code { get; }
    public MaterialIconKind Icon { get; }

    public string Title => Loc.T($"data-rights.right.{Code}.title");
    /// <summary>The law it rests on.</summary>
    public string Legal => Loc.T($"data-rights.right.{Code}.legal");
    /// <summary>What the message asks for.</summary>
    public string Ask => Loc.T($"data-rights.right.{Code}.ask");
    public string Summary => Loc.T($"data-rights.right.{Code}.summary");

    public string AskFor(bool aboutChild) => aboutChild ? Loc.T($"data-rights.right.{Code}.ask_child") : Ask;

    public static IReadOnlyList<RightDefinition> All { get; } =
    [
        new('A', "access", MaterialIconKind.FileDownloadOutline),
        new('C', "rectification", MaterialIconKind.FileEditOutline),
        new('E', "erasure", MaterialIconKind.DeleteOutline),
        new('R', "restriction", MaterialIconKind.PauseCircleOutline),
        new('O', "objection", MaterialIconKind.HandBackLeftOutline),
        new('P', "portability", MaterialIconKind.FileExportOutline),
    ];

    public static RightDefinition? ByLetter(char letter) => All.FirstOrDefault(r => r.Letter == letter);

    public static RightDefinition? ByCode(string? code) => All.FirstOrDefault(r => r.Code == code);
}

/// <summary>A card on the page: one right to ask for.</summary>
public sealed class RightCard(RightDefinition right)
{
    public RightDefinition Right { get; } = right;
    public MaterialIconKind Icon => Right.Icon;
    public string Title => Right.Title;
    public string Subtitle => Right.Summary;
    public string Meta => Right.Legal;
}

/// <summary>One request read back out of the support thread.</summary>
public sealed class DataRightsRequest
{
    public string Kind { get; set; } = "";
    public string? Reference { get; set; }
    public string? MessageId { get; set; }
    public DateTimeOffset SentAt { get; set; }
    public string? Details { get; set; }
    public DateTimeOffset? FirstReplyAt { get; set; }
    public string? ReplyPreview { get; set; }
    public bool ConversationClosed { get; set; }
}

public enum RequestState { Waiting, DueSoon, Overdue, Replied, Closed }

/// <summary><c>support.mine</c>: the signed-in person's own conversation with staff.</summary>
public sealed class SupportMineResponse
{
    public SupportMineConversation? Conversation { get; set; }
    public List<SupportMineMessage> Messages { get; set; } = new();
}

public sealed class SupportMineConversation
{
    public bool IsClosed { get; set; }
}

public sealed class SupportMineMessage
{
    public string Id { get; set; } = "";
    public string? Body { get; set; }
    public string? CreatedAt { get; set; }
    public bool FromStaff { get; set; }
    public string? ReadAt { get; set; }
}
