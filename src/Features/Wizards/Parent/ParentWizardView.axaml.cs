using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace ZalvoVo.Desktop.Features.Wizards.Parent;

public partial class ParentWizardView : UserControl
{
	/// <summary>
	/// Focuses the step's first input and, on the done page, scrolls the content back to the top.
	/// </summary>
	private void JumpAfterStepChange(string field)
	{
		// Deferred so the new step's controls are shown before anything is focused.
		Dispatcher.UIThread.Post(() =>
		{
			Control? target = field switch
			{
				"name" => NameBox,
				"email" => EmailBox,
				"phone" => PhoneBox,
				"search" => SearchBox,
				"done" => CopyCodeButton,
				_ => null,
			};
			// Unknown field names and hidden inputs get no focus.
			if (target != null && target.IsEffectivelyVisible)
			{
				target.Focus();
			}

			if (field == "done")
			{
				// A zero offset scrolls back to the top.
				Scroller.Offset = default;
			}
		});
	}
}
