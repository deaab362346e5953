using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Care;

/// <summary>Design data for the Care page's modes. <c>empty</c>, <c>editing</c> and <c>error</c>
/// give the guardian's form its different content. <c>saved</c>, <c>secretary</c> and <c>calm</c>
/// fill the read-only note.</summary>
public partial class MorningNoteSectionViewModel
{
    private void ApplyDesignData()
    {
        var designState = CareDesign.State;
        // The form's visibility depends on CanWrite, which comes from the stand-in user's identity.
        CanWrite = Core.Svc.Auth.IsParent || Core.Svc.Auth.IsExternal;
        // The empty and error modes have no saved note. A reader is shown the heads-up note and a
        // writer the guardian's note, unless calm overrides both.
        _saved = designState switch
        {
            "empty" or "error" => null,
            "calm" => CareDesign.CalmNote(_childId),
            _ when !CanWrite => CareDesign.HeadsUpNote(_childId),
            _ => CareDesign.GuardianNote(_childId),
        };
        // The error mode leaves the belief unsound, so the failure views render.
        _readOk = designState != "error";
        LoadError = designState == "error"
            ? Loc.T(CanWrite ? "child-sec-care.morning.form.read_failed" : "child-sec-care.morning.read.failed")
            : null;
        // The form is filled before the editing tweaks below, so those tweaks differ from _saved
        // and HasChanges reads true.
        LoadForm(_saved);
        BuildChips();
        if (designState == "editing" && CanWrite)
        {
            // An unmistakable departure from the saved values, so the change-state controls read.
            Breakfast.Load("no");
            AtHome = "Calpol (5 ml) at 6:45am";
        }
        // Ready is set only after the content is in place, so the views never render half-filled.
        IsReady = true;
        RaiseVisibility();
    }
}
