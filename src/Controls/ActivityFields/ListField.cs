/*
 * A form input that shows a field's list items as a vertical stack, which BindableLayout builds
 * from ItemsSource and ItemTemplate. When the binding context becomes a section field with a list
 * value, editable multi-select lists get a tappable icon that runs OpenListCommand, and their
 * separator visibility is refreshed. Each item view added to the stack is tagged with its item id
 * in ClassId. ResetColour clears the field's HighlightFFA flag once it is allowed to, and Dispose
 * detaches the child-added handler.
 */
using System.Collections;
using System.Windows.Input;
using Selvaro.Model.API;
using FetchActivityDetailApiModel = Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.Resx;
using UraniumUI.Material.Controls;

namespace Selvaro.Controls.ActivityFields;

public class ListField : InputField, ICanResetColour, IDisposable
{
    public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
        nameof(ItemsSource),
        typeof(IList),
        typeof(ListField),
        null,
        BindingMode.OneWay,
        null,
        (bindable, oldValue, newValue) =>
        {
            if (bindable is ListField listField)
            {
                // Setting ItemsSource re-points the stack's bindable layout, which regenerates the
                // child views from the new list.
                BindableLayout.SetItemsSource(listField.ListContent, (IList)newValue);
            }
        });

    public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(
        nameof(ItemTemplate),
        typeof(DataTemplate),
        typeof(ListField),
        null,
        BindingMode.OneWay,
        null,
        (bindable, oldValue, newValue) =>
        {
            if (bindable is ListField listField)
            {
                BindableLayout.SetItemTemplate(listField.ListContent, (DataTemplate)newValue);
            }
        });

    public static readonly BindableProperty OpenListCommandProperty = BindableProperty.Create(
        nameof(OpenListCommand),
        typeof(ICommand),
        typeof(FormFillEditor));

    public static readonly BindableProperty OpenListCommandParameterProperty = BindableProperty.Create(
        nameof(OpenListCommandParameter),
        typeof(object[]),
        typeof(FormFillEditor));

    /// <summary>
    /// Always reports that it has a value, whatever the list holds.
    /// </summary>
    public override bool HasValue => true;

    public bool CanResetColour { get; set; }

    public VerticalStackLayout ListContent
    {
        // This is null whenever Content is not a VerticalStackLayout. The constructor sets one.
        get => (Content as VerticalStackLayout)!;
    }

    /// <summary>The field's content is the list of its items.</summary>
    public ListField() => Content = new VerticalStackLayout();

    public IList ItemsSource
    {
        get => (IList)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public DataTemplate ItemTemplate
    {
        get => (DataTemplate)GetValue(ItemTemplateProperty);
        set => SetValue(ItemTemplateProperty, value);
    }

    public ICommand OpenListCommand
    {
        get => (ICommand)GetValue(OpenListCommandProperty);
        set => SetValue(OpenListCommandProperty, value);
    }

    public object[] OpenListCommandParameter
    {
        get => (object[])GetValue(OpenListCommandParameterProperty);
        set => SetValue(OpenListCommandParameterProperty, value);
    }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        if (BindingContext is FetchActivityDetailApiModel.ResponseActivitySectionField sectionField)
        {
            // A field with no list value is left as it is, including its icon and the handler.
            if (sectionField.fieldValue?.listValue != null)
            {
                // Single-select or read-only lists hide the icon, so only editable multi-select
                // lists can open the item list.
                if (!sectionField.fieldValue.listValue.isMultiSelect || sectionField.ReadOnly)
                {
                    imageIcon.Value.IsVisible = false;
                }
                else
                {
                    imageIcon.Value.HeightRequest = 25;
                    imageIcon.Value.WidthRequest = 25;
                    imageIcon.Value.IsVisible = true;
                    SemanticProperties.SetDescription(imageIcon.Value, AppResources.OpenItemList);
                    // Rebinding (a new activity) replaces the tap, for the field now bound.
                    imageIcon.Value.GestureRecognizers.Clear();
                    // The command is taken from OpenListCommand when the context binds, so a later
                    // change to OpenListCommand does not reach this tap. The parameter pairs the
                    // field with a null second entry.
                    imageIcon.Value.GestureRecognizers.Add(new TapGestureRecognizer
                    {
                        Command = OpenListCommand,
                        CommandParameter = new object?[] { sectionField, null }
                    });
                }

                if (sectionField.fieldValue.listValue.isMultiSelect)
                {
                    sectionField.fieldValue.listValue.UpdateSeparatorVisibility();
                }

                if (ListContent != null)
                {
                    // Removing the handler before adding it keeps exactly one subscription,
                    // however often the binding context changes.
                    ListContent.ChildAdded -= ListContent_ChildAdded;
                    ListContent.ChildAdded += ListContent_ChildAdded;
                }
            }
        }
    }

    private void ListContent_ChildAdded(object? sender, ElementEventArgs e)
    {
        var listValue = e.Element.BindingContext as FetchActivityDetailApiModel.fetchActivityResponseActivitySectionFieldFieldValueListValueValue;
        if (e.Element is View view)
        {
            // An item view that is not bound to a list value gets an empty ClassId.
            view.ClassId = listValue?.id ?? string.Empty;
        }
    }

    public void ResetColour()
    {
        // Does nothing until CanResetColour is set. The flag is cleared only after a bound field's
        // highlight is reset, so a repeat call does nothing, while a call with no bound field
        // leaves the flag set.
        if (CanResetColour)
        {
            var responseField = BindingContext as FetchActivityDetailApiModel.ResponseActivitySectionField;
            if (responseField == null)
            {
                return;
            }
            responseField.HighlightFFA = false;
            CanResetColour = false;
        }
    }

    /// <summary>
    /// Detaches the handler added in OnBindingContextChanged, so the stack no longer calls back
    /// into this field.
    /// </summary>
    public virtual void Dispose()
    {
        if (ListContent != null)
        {
            ListContent.ChildAdded -= ListContent_ChildAdded;
        }
    }
}
