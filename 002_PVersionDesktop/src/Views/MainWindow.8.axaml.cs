using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using IconPacks.Avalonia.Lucide;
using PVersion.Core.Interfaces;
using PVersion.Core.Models;
using PVersion.Core.Resources;
using PVersion.Core.Security;
using PVersion.Desktop.ViewModels;

namespace PVersion.Desktop.Views;

public partial class MainWindow : Window
{
        private partial class XamlClosure_5
        {
            /// <summary>
            /// Builds the items panel for the breadcrumb trail: a bare horizontal StackPanel with
            /// no children, since the owning items control fills it with one instance of the
            /// Build_12 template per segment.
            /// </summary>
            public static object Build_11(IServiceProvider serviceProvider)
            {
                CompiledAvaloniaXaml.XamlIlContext.Context<global::PVersion.Desktop.Views.MainWindow> context = CreateContext(serviceProvider);
                // Every build starts from a fresh context, so each panel or item gets its own
                // parent stack and starts with no target property set.
                context.IntermediateRoot = new global::Avalonia.Controls.StackPanel();
                object obj = context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)obj).BeginInit();
                ((global::Avalonia.AvaloniaObject)obj).SetValue<global::Avalonia.Layout.Orientation>(global::Avalonia.Controls.StackPanel.OrientationProperty, global::Avalonia.Layout.Orientation.Horizontal, global::Avalonia.Data.BindingPriority.Template);
                ((global::System.ComponentModel.ISupportInitialize)obj).EndInit();
                return obj;
            }

            /// <summary>
            /// Builds one breadcrumb segment: a faint slash followed by a clickable crumb button,
            /// in that order, so the slash always sits to the left of the segment it belongs to.
            /// </summary>
            public static object Build_12(IServiceProvider serviceProvider)
            {
                CompiledAvaloniaXaml.XamlIlContext.Context<global::PVersion.Desktop.Views.MainWindow> context = CreateContext(serviceProvider);
                context.IntermediateRoot = new global::Avalonia.Controls.StackPanel();
                object obj = context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)obj).BeginInit();
                global::Avalonia.Controls.StackPanel root = (global::Avalonia.Controls.StackPanel)obj;
                // Every PushParent here has a matching PopParent before the element's EndInit, and
                // the stack is empty again before the panel's EndInit. If the pairs get out of
                // step, later markup extensions see the wrong parent.
                context.PushParent(root);
                // A local value. Unlike the Template-priority value on the items panel, a style
                // cannot override it.
                root.Orientation = global::Avalonia.Layout.Orientation.Horizontal;
                object stackPanel = obj;
                global::Avalonia.Controls.StackPanel target = root;
                global::Avalonia.Controls.StackPanel target_1 = root;
                global::Avalonia.Controls.Controls children = ((global::Avalonia.Controls.Panel)root).Children;
                global::Avalonia.Controls.TextBlock textBlock = new global::Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock binaryOperation = textBlock;
                ((global::System.ComponentModel.ISupportInitialize)textBlock).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children).Add((global::Avalonia.Controls.Control)textBlock);
                global::Avalonia.Controls.TextBlock textBlock2 = binaryOperation;
                global::Avalonia.Controls.TextBlock textBlock3 = textBlock2;
                context.PushParent(textBlock3);
                global::Avalonia.Controls.TextBlock textBlock4 = textBlock3;
                ((global::Avalonia.StyledElement)textBlock4).Classes.Add("faint");
                // The separator text is fixed. Only its visibility is bound.
                textBlock4.Text = "/";
                ((global::Avalonia.Layout.Layoutable)textBlock4).VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                global::Avalonia.StyledProperty<bool> property = global::Avalonia.Visual.IsVisibleProperty;
                // The Not() step inverts the item's ftu value, so the slash is shown only while
                // ftu is false. A true value on a segment hides its leading slash, which is how
                // only the first segment appears without one.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Not().Property(CompiledAvaloniaXaml.XamlIlHelpers.ftu(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<global::PVersion.Desktop.Views.MainWindow> pI_contextual = context;
                // The target property is set just for the ProvideValue call and cleared right
                // after. Otherwise the next extension in this method would see the stale IsVisible
                // target.
                context.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension value = compiledBindingExtension.ProvideValue((global::System.IServiceProvider)pI_contextual);
                context.ProvideTargetProperty = null;
                global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)textBlock4, (global::Avalonia.AvaloniaProperty)property, (global::Avalonia.Data.IBinding)value, (object)null);
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)textBlock2).EndInit();
                global::Avalonia.Controls.Controls children_1 = ((global::Avalonia.Controls.Panel)target).Children;
                // The crumb button comes second in Children, so it renders after the slash in the
                // horizontal stack.
                global::Avalonia.Controls.Button button = new global::Avalonia.Controls.Button();
                global::Avalonia.Controls.Button binaryOperation_1 = button;
                ((global::System.ComponentModel.ISupportInitialize)button).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children_1).Add((global::Avalonia.Controls.Control)button);
                global::Avalonia.Controls.Button button2 = binaryOperation_1;
                global::Avalonia.Controls.Button target_2 = button2;
                context.PushParent(target_2);
                global::Avalonia.Controls.Button target_3 = target_2;
                ((global::Avalonia.StyledElement)target_3).Classes.Add("crumb");
                global::Avalonia.Controls.Button button3 = target_3;
                // The button's Content is the item's ftx value. It is applied through the gqz
                // setter, not through Bind.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.ftx(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<global::PVersion.Desktop.Views.MainWindow> pI_contextual_1 = context;
                context.ProvideTargetProperty = (global::Avalonia.StyledProperty<object>)global::Avalonia.Controls.ContentControl.ContentProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_2 = compiledBindingExtension_1.ProvideValue((global::System.IServiceProvider)pI_contextual_1);
                context.ProvideTargetProperty = null;
                CompiledAvaloniaXaml.XamlDynamicSetters.gqz(button3, compiledBindingExtension_2);
                global::Avalonia.Controls.Button target_4 = target_3;
                global::Avalonia.StyledProperty<global::System.Windows.Input.ICommand> property_1 = global::Avalonia.Controls.Button.CommandProperty;
                // The command is resolved by walking up to the nearest ItemsControl ancestor and
                // reading its DataContext as MainViewModel, then taking its ftz property. The
                // item's own DataContext is the segment, not the window's view model. With no such
                // ancestor, or a DataContext of another type, the button gets no command.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_3 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Ancestor(typeof(global::Avalonia.Controls.ItemsControl), 0).Property((global::Avalonia.Data.Core.IPropertyInfo)(global::Avalonia.StyledProperty<object>)global::Avalonia.StyledElement.DataContextProperty, new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)).TypeCast<global::PVersion.Desktop.ViewModels.MainViewModel>().Property(CompiledAvaloniaXaml.XamlIlHelpers.ftz(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<global::PVersion.Desktop.Views.MainWindow> pI_contextual_2 = context;
                context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension value_1 = compiledBindingExtension_3.ProvideValue((global::System.IServiceProvider)pI_contextual_2);
                context.ProvideTargetProperty = null;
                global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)target_4, (global::Avalonia.AvaloniaProperty)property_1, (global::Avalonia.Data.IBinding)value_1, (object)null);
                // The item's fuc value is passed as the command parameter, which tells the shared
                // navigation command which segment was clicked.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_4 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.fuc(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<global::PVersion.Desktop.Views.MainWindow> pI_contextual_3 = context;
                // CommandParameterProperty is typed as object, so it needs the same cast as
                // ContentProperty above.
                context.ProvideTargetProperty = (global::Avalonia.StyledProperty<object>)global::Avalonia.Controls.Button.CommandParameterProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_5 = compiledBindingExtension_4.ProvideValue((global::System.IServiceProvider)pI_contextual_3);
                context.ProvideTargetProperty = null;
                CompiledAvaloniaXaml.XamlDynamicSetters.gra(target_3, compiledBindingExtension_5);
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)binaryOperation_1).EndInit();
                // This pops the panel pushed at the start, leaving the context's parent stack
                // empty before the panel finishes initializing.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)stackPanel).EndInit();
                return obj;
            }

            /// <summary>
            /// Builds the items panel for the filter chips. WrapPanel flows chips left to right and
            /// moves them to a new row when the width runs out.
            /// </summary>
            public static object Build_13(IServiceProvider serviceProvider)
            {
                CompiledAvaloniaXaml.XamlIlContext.Context<global::PVersion.Desktop.Views.MainWindow> context = CreateContext(serviceProvider);
                context.IntermediateRoot = new global::Avalonia.Controls.WrapPanel();
                object obj = context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)obj).BeginInit();
                ((global::Avalonia.AvaloniaObject)obj).SetValue<global::Avalonia.Layout.Orientation>(global::Avalonia.Controls.WrapPanel.OrientationProperty, global::Avalonia.Layout.Orientation.Horizontal, global::Avalonia.Data.BindingPriority.Template);
                ((global::System.ComponentModel.ISupportInitialize)obj).EndInit();
                return obj;
            }

            /// <summary>
            /// Builds one filter chip. The button itself is the root here, and its content is a
            /// horizontal label plus a faint count.
            /// </summary>
            public static object Build_14(IServiceProvider serviceProvider)
            {
                CompiledAvaloniaXaml.XamlIlContext.Context<global::PVersion.Desktop.Views.MainWindow> context = CreateContext(serviceProvider);
                context.IntermediateRoot = new global::Avalonia.Controls.Button();
                object obj = context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)obj).BeginInit();
                global::Avalonia.Controls.Button binaryOperation = (global::Avalonia.Controls.Button)obj;
                context.PushParent(binaryOperation);
                object otherOperation = obj;
                global::Avalonia.Controls.Button button = binaryOperation;
                ((global::Avalonia.StyledElement)button).Classes.Add("chip");
                global::Avalonia.Controls.Button button2 = button;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.fuh(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<global::PVersion.Desktop.Views.MainWindow> pI_contextual = context;
                // A class binding uses the "class:on" pseudo-target instead of an
                // AvaloniaProperty, because BindClass adds or removes a class rather than setting
                // a property value.
                context.ProvideTargetProperty = "class:on";
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_1 = compiledBindingExtension.ProvideValue((global::System.IServiceProvider)pI_contextual);
                context.ProvideTargetProperty = null;
                global::Avalonia.Data.IBinding obj2 = compiledBindingExtension_1;
                // "on" is present only while the item's fuh value is true, and it is removed again
                // when the value turns false. This drives the active highlight.
                global::Avalonia.StyledElementExtensions.BindClass((global::Avalonia.StyledElement)button2, "on", obj2, (object)null);
                ((global::Avalonia.Layout.Layoutable)button).Margin = new global::Avalonia.Thickness(0.0, 0.0, 6.0, 4.0);
                global::Avalonia.Controls.Button target = button2;
                global::Avalonia.StyledProperty<bool> property = global::Avalonia.Visual.IsVisibleProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_2 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.fuk(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<global::PVersion.Desktop.Views.MainWindow> pI_contextual_1 = context;
                context.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension value = compiledBindingExtension_2.ProvideValue((global::System.IServiceProvider)pI_contextual_1);
                context.ProvideTargetProperty = null;
                global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)target, (global::Avalonia.AvaloniaProperty)property, (global::Avalonia.Data.IBinding)value, (object)null);
                global::Avalonia.Controls.Button target_1 = button2;
                global::Avalonia.StyledProperty<global::System.Windows.Input.ICommand> property_1 = global::Avalonia.Controls.Button.CommandProperty;
                // This uses the same ancestor lookup as the breadcrumb command: the nearest
                // ItemsControl's DataContext is cast to MainViewModel and its fum property is
                // read. The chip's own DataContext is the filter item.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_3 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Ancestor(typeof(global::Avalonia.Controls.ItemsControl), 0).Property((global::Avalonia.Data.Core.IPropertyInfo)(global::Avalonia.StyledProperty<object>)global::Avalonia.StyledElement.DataContextProperty, new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)).TypeCast<global::PVersion.Desktop.ViewModels.MainViewModel>().Property(CompiledAvaloniaXaml.XamlIlHelpers.fum(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<global::PVersion.Desktop.Views.MainWindow> pI_contextual_2 = context;
                context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension value_1 = compiledBindingExtension_3.ProvideValue((global::System.IServiceProvider)pI_contextual_2);
                context.ProvideTargetProperty = null;
                global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)target_1, (global::Avalonia.AvaloniaProperty)property_1, (global::Avalonia.Data.IBinding)value_1, (object)null);
                global::Avalonia.Controls.Button target_2 = button2;
                // The item's fup value becomes the command parameter, so one command serves every
                // chip.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_4 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.fup(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<global::PVersion.Desktop.Views.MainWindow> pI_contextual_3 = context;
                context.ProvideTargetProperty = (global::Avalonia.StyledProperty<object>)global::Avalonia.Controls.Button.CommandParameterProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_5 = compiledBindingExtension_4.ProvideValue((global::System.IServiceProvider)pI_contextual_3);
                context.ProvideTargetProperty = null;
                CompiledAvaloniaXaml.XamlDynamicSetters.gra(target_2, compiledBindingExtension_5);
                global::Avalonia.Controls.Button target_3 = button2;
                global::Avalonia.Controls.StackPanel stackPanel = new global::Avalonia.Controls.StackPanel();
                global::Avalonia.Controls.StackPanel binaryOperation_1 = stackPanel;
                ((global::System.ComponentModel.ISupportInitialize)stackPanel).BeginInit();
                ((global::Avalonia.Controls.ContentControl)target_3).Content = (object)stackPanel;
                global::Avalonia.Controls.StackPanel stackPanel2 = binaryOperation_1;
                global::Avalonia.Controls.StackPanel stackPanel3 = stackPanel2;
                context.PushParent(stackPanel3);
                stackPanel3.Orientation = global::Avalonia.Layout.Orientation.Horizontal;
                // This sets a 6-unit gap between the label and the count, separate from the 6-unit
                // right margin between chips.
                stackPanel3.Spacing = 6.0;
                global::Avalonia.Controls.StackPanel stackPanel4 = stackPanel3;
                global::Avalonia.Controls.StackPanel target_4 = stackPanel3;
                global::Avalonia.Controls.Controls children = ((global::Avalonia.Controls.Panel)stackPanel3).Children;
                global::Avalonia.Controls.TextBlock textBlock = new global::Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock binaryOperation_2 = textBlock;
                ((global::System.ComponentModel.ISupportInitialize)textBlock).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children).Add((global::Avalonia.Controls.Control)textBlock);
                global::Avalonia.Controls.TextBlock textBlock2 = binaryOperation_2;
                global::Avalonia.Controls.TextBlock textBlock3 = textBlock2;
                context.PushParent(textBlock3);
                global::Avalonia.Controls.TextBlock target_5 = textBlock3;
                global::Avalonia.StyledProperty<string> property_2 = global::Avalonia.Controls.TextBlock.TextProperty;
                // The label text comes from the item's fus value.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_6 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.fus(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<global::PVersion.Desktop.Views.MainWindow> pI_contextual_4 = context;
                context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension value_2 = compiledBindingExtension_6.ProvideValue((global::System.IServiceProvider)pI_contextual_4);
                context.ProvideTargetProperty = null;
                global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)target_5, (global::Avalonia.AvaloniaProperty)property_2, (global::Avalonia.Data.IBinding)value_2, (object)null);
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)binaryOperation_2).EndInit();
                global::Avalonia.Controls.Controls children_1 = ((global::Avalonia.Controls.Panel)target_4).Children;
                global::Avalonia.Controls.TextBlock textBlock_1 = new global::Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock binaryOperation_3 = textBlock_1;
                ((global::System.ComponentModel.ISupportInitialize)textBlock_1).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children_1).Add((global::Avalonia.Controls.Control)textBlock_1);
                global::Avalonia.Controls.TextBlock textBlock_2 = binaryOperation_3;
                // The earlier local is reused for the second text block. It is only used to push
                // this block as the current parent.
                textBlock3 = textBlock_2;
                context.PushParent(textBlock3);
                global::Avalonia.Controls.TextBlock textBlock_3 = textBlock3;
                ((global::Avalonia.StyledElement)textBlock_3).Classes.Add("faint");
                global::Avalonia.StyledProperty<string> property_3 = global::Avalonia.Controls.TextBlock.TextProperty;
                // The faint count text comes from the item's fuk value, the same value the chip's
                // IsVisible binding reads.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_7 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.fuk(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<global::PVersion.Desktop.Views.MainWindow> pI_contextual_5 = context;
                context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension value_3 = compiledBindingExtension_7.ProvideValue((global::System.IServiceProvider)pI_contextual_5);
                context.ProvideTargetProperty = null;
                global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)textBlock_3, (global::Avalonia.AvaloniaProperty)property_3, (global::Avalonia.Data.IBinding)value_3, (object)null);
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)binaryOperation_3).EndInit();
                // Pops follow in reverse order of pushes: count text, inner stack panel, then the
                // chip button itself.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)stackPanel4).EndInit();
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)otherOperation).EndInit();
                return obj;
            }

            /// <summary>
            /// Builds a second chip items panel with exactly the same settings as Build_13: a
            /// horizontal WrapPanel at Template priority.
            /// </summary>
            public static object Build_15(IServiceProvider serviceProvider)
            {
                CompiledAvaloniaXaml.XamlIlContext.Context<global::PVersion.Desktop.Views.MainWindow> context = CreateContext(serviceProvider);
                context.IntermediateRoot = new global::Avalonia.Controls.WrapPanel();
                object obj = context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)obj).BeginInit();
                ((global::Avalonia.AvaloniaObject)obj).SetValue<global::Avalonia.Layout.Orientation>(global::Avalonia.Controls.WrapPanel.OrientationProperty, global::Avalonia.Layout.Orientation.Horizontal, global::Avalonia.Data.BindingPriority.Template);
                ((global::System.ComponentModel.ISupportInitialize)obj).EndInit();
                return obj;
            }
        }
    }
