/*
 * Part of the ChildRecordView user control that builds its visual pieces at runtime.
 * PopulateTrampoline picks one of two ways to fill the view. XamlClosure_20 builds a data template
 * for RecordSectionSlot items, and the template's controls are built only when it is used.
 * HostPressedClosure holds a host grid and an edit dialog so that a press on the bare grid moves
 * focus to the dialog.
 */
namespace ZalvoVo.Desktop.Features.Children.Record
{
    public partial class ChildRecordView : global::Avalonia.Controls.UserControl
    {
        /// <summary>
        /// If gel is set, it gets only the view and the method returns early; otherwise gem gets a
        /// new root service provider created from null, plus the view.
        /// </summary>
        private static void PopulateTrampoline(ChildRecordView view)
        {
            if (gel != null)
            {
                gel(view);
                return;
            }
            gem(global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), view);
        }

        private partial class XamlClosure_20
        {
            public static unsafe object Build_1(System.IServiceProvider P_0)
            {
                CompiledAvaloniaXaml.XamlIlContext.Context<ChildRecordView> context = CreateContext(P_0);
                global::Avalonia.Markup.Xaml.Templates.DataTemplate __meta_2;
                global::Avalonia.Markup.Xaml.Templates.DataTemplate __root = __meta_2 = new global::Avalonia.Markup.Xaml.Templates.DataTemplate();
                // The template stays the current parent while its properties are set, and
                // PopParent restores the stack before returning.
                context.PushParent((object)__meta_2);
                __meta_2.DataType = typeof(global::ZalvoVo.Core.Timeline.RecordSectionSlot);
                // Build_2 is passed by function pointer and runs only when the template is
                // applied, not here.
                __meta_2.Content = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint)(delegate*<System.IServiceProvider, object>)(&Build_2), (System.IServiceProvider)context);
                context.PopParent();
                return __root;
            }

            /// <summary>
            /// With a null provider, the context has no root object; a root of another type makes
            /// the cast throw.
            /// </summary>
            public static CompiledAvaloniaXaml.XamlIlContext.Context<ChildRecordView> CreateContext(System.IServiceProvider P_0)
            {
                CompiledAvaloniaXaml.XamlIlContext.Context<ChildRecordView> __context = new CompiledAvaloniaXaml.XamlIlContext.Context<ChildRecordView>(P_0, new object[] { CompiledAvaloniaXaml.ayx.ban.Singleton }, "avares://ZalvoVo/Features/Children/Record/ChildRecordView.axaml");
                if (P_0 != null)
                {
                    object __service;
                    {
                        __service = P_0.GetService(typeof(global::Avalonia.Markup.Xaml.IRootObjectProvider));
                        if (__service != null)
                        {
                            __service = ((global::Avalonia.Markup.Xaml.IRootObjectProvider)__service).RootObject;
                            __context.RootObject = (ChildRecordView)__service;
                        }
                    }
                }

                return __context;
            }
        }

        private sealed class HostPressedClosure
        {
            public global::Avalonia.Controls.Grid host;
            public ChildEditView dialog;

            internal void OnHostPointerPressed(object sender, global::Avalonia.Input.PointerPressedEventArgs e)
            {
                // Comparing the source to the grid ignores presses that bubble up from its child
                // controls.
                if (e.Source == (object)host)
                {
                    dialog.Focus();
                }
            }
        }
    }
}
