/*
 * Immutable pairing of a number string with its instruction text.
 */
using System.Text.Json;

namespace ZalvoVo.Desktop.Features.Wizards.Parent;

public sealed record ParentInstruction(string Number, string Text);
