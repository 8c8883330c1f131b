/*
 * Date picker bound to one activity section field, which becomes its binding context; required
 * fields get a validation and accessibility hint, and min/max limits come from the field's date
 * value.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Selvaro.Model.API;
using Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.Resx;
using Selvaro.Utilities;
using InputKit.Shared.Validations;
using Microsoft.Extensions.Localization;
using Selvaro.Controls.UraniumUI;
using Selvaro.ViewModel;

namespace Selvaro.Controls.ActivityFields
{
    public partial class ActivityDateField : CustomDatePickerField, IFieldWithTitle, ICanResetColour
    {
        private ResponseActivitySectionField Field;

        /// <summary>
        /// The view model argument is ignored, so construction is the same as the single-argument
        /// form.
        /// </summary>
        public ActivityDateField(ResponseActivitySectionField field, EditActivityViewModel _) : this(field)
        {
        }

        public ActivityDateField(ResponseActivitySectionField field)
        {
            InitializeComponent();

            Field = field;
            BindingContext = Field;

            if (Field.required)
            {
                SemanticProperties.SetHint(this, AppResources.Required);
                Validations.Add(new RequiredFieldValidation(Field));
            }

            // Missing limits fall back to 0 and double.MaxValue, so an absent range leaves the
            // input unrestricted.
            inputField.Validations.Add(new MinValueValidation { MinValue = Field.fieldValue?.dateValue?.minValue ?? 0 });
            inputField.Validations.Add(new MaxValueValidation { MaxValue = Field.fieldValue?.dateValue?.maxValue ?? double.MaxValue });

            SemanticProperties.SetDescription(iconClear, AppResources.Clear);
        }

        protected override void OnDateChanged()
        {
            if (endIconsContainer == null)
                return;

            base.OnDateChanged();

            // The flag is cleared along with HighlightFFA, so only the first date change after it
            // is set removes the highlight.
            if (CanResetColour)
            {
                Field.HighlightFFA = false;
                CanResetColour = false;
            }
        }

        public Label LabelTitle => labelTitle;

        public bool CanResetColour { get; set; }
    }
}
