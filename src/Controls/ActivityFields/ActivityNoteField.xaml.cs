/*
 * Shows a note field bound to the activity field; the view model argument goes unused.
 */
using Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.ViewModel;

namespace Selvaro.Controls.ActivityFields;

public partial class ActivityNoteField : NoteField
{
    ResponseActivitySectionField Field;
    public ActivityNoteField(ResponseActivitySectionField field, EditActivityViewModel _)
    {
        InitializeComponent();
        Field = field;
        BindingContext = Field;
    }
}
