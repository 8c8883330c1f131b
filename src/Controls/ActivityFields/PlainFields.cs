using System.Collections.ObjectModel;
using System.Windows.Input;
using Selvaro.Model.API.FetchActivityDetailApiModel;
using UraniumUI.Material.Controls;
using CheckBox = Microsoft.Maui.Controls.CheckBox;

namespace Selvaro.Controls.ActivityFields;

// Plain bases of field controls that no field layout of the activity model names, so the editor
// never creates them: each shows its field's name and value, bound to the field.

/// <summary>A button showing the field's value; a tap runs OpenCommand with OpenCommandParameter.</summary>
public class ButtonPickerField : ContentView
{
    public ICommand? OpenCommand { get; set; }

    public object[]? OpenCommandParameter { get; set; }

    protected virtual string ValuePath => "fieldValue.listValue.value[0].hint";

    public ButtonPickerField()
    {
        Button button = new();
        button.SetBinding(Button.TextProperty, ValuePath);
        button.Clicked += (_, _) => OpenCommand?.Execute(OpenCommandParameter);
        Content = new VerticalStackLayout { TitleLabel(), button };
    }

    internal static Label TitleLabel()
    {
        Label label = new();
        label.SetBinding(Label.TextProperty, nameof(ResponseActivitySectionField.name));
        return label;
    }
}

/// <summary>A list field chosen through its button.</summary>
public class DropDownField : ButtonPickerField;

/// <summary>A signature, shown as the signer's name kept in the field's text.</summary>
public class SignatureField : ButtonPickerField
{
    protected override string ValuePath => "fieldValue.textValue.Value";
}

/// <summary>A yes/no field: a check box with the field's name.</summary>
public class CheckBoxField : ContentView
{
    public CheckBoxField()
    {
        CheckBox box = new();
        box.SetBinding(CheckBox.IsCheckedProperty, "fieldValue.boolValue.value");
        Content = new HorizontalStackLayout { box, ButtonPickerField.TitleLabel() };
    }
}

public class CheckityField : CheckBoxField;

/// <summary>A note: the field's text, read only.</summary>
public class NoteField : ContentView
{
    public NoteField()
    {
        Label note = new();
        note.SetBinding(Label.TextProperty, "fieldValue.textValue.Value");
        Content = new VerticalStackLayout { ButtonPickerField.TitleLabel(), note };
    }
}

/// <summary>A multi-line text.</summary>
public class TextAreaField : EditorField
{
    public TextAreaField()
    {
        this.SetBinding(TitleProperty, nameof(ResponseActivitySectionField.name));
        this.SetBinding(TextProperty, "fieldValue.textValue.Value");
    }
}

/// <summary>Pictures of the field's attachments (data: addresses), small or full width.</summary>
public class PhotoStrip : HorizontalStackLayout
{
    public ObservableCollection<string> Photos { get; } = [];

    double size = 60;

    public PhotoStrip()
    {
        Spacing = 5;
        Photos.CollectionChanged += (_, _) => Show();
    }

    public void SetShowThumbnail(bool show)
    {
        size = show ? 60 : 300;
        Show();
    }

    void Show()
    {
        Clear();
        foreach (string photo in Photos.Where(x => x.StartsWith("data:image/")))
        {
            byte[] bytes = Convert.FromBase64String(photo[(photo.IndexOf(',') + 1)..]);
            Add(new Image { Source = ImageSource.FromStream(() => new MemoryStream(bytes)), HeightRequest = size, WidthRequest = size });
        }
    }
}

/// <summary>The field's attachments in a <see cref="PhotoStrip"/> of its content.</summary>
public class PhotoField : InputField, ICanResetColour, IDisposable
{
    public bool CanResetColour { get; set; }

    PhotoStrip? Strip => (Content as IVisualTreeElement)?.GetVisualTreeDescendants().OfType<PhotoStrip>().FirstOrDefault();

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        if (Strip is { } strip && BindingContext is ResponseActivitySectionField field)
        {
            strip.Photos.Clear();
            foreach (string photo in field.fieldValue?.attachmentValue?.value ?? [])
                strip.Photos.Add(photo);
        }
    }

    protected void UpdateListSourceAndValue()
    {
        if (Strip is { } strip && BindingContext is ResponseActivitySectionField { fieldValue: { } value })
            (value.attachmentValue ??= new()).value = new(strip.Photos);
    }

    protected void ResetColour()
    {
        if (CanResetColour && BindingContext is ResponseActivitySectionField field)
        {
            field.HighlightFFA = false;
            CanResetColour = false;
        }
    }

    public virtual void Dispose()
    {
    }
}
