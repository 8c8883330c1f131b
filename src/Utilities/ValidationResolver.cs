/*
 * Field validation rules for InputKit, one class per kind of field. The base class fails only a
 * required field whose value is null. Subclasses override Validate, and IntValidation also
 * overrides Message.
 */
using InputKit.Shared.Validations;
using Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.Resx;
using Selvaro.ViewModel;

namespace Selvaro.Utilities;

public class ActivityFieldValidation(ResponseActivitySectionField field) : IValidation
{
    public ResponseActivitySectionField Field { get; set; } = field;

    /// <summary>
    /// Uses the field's RequiredMessage, or the shared resource text when the field or that message
    /// is null.
    /// </summary>
    public virtual string Message => Field?.RequiredMessage ?? AppResources.FieldRequired;

    public virtual bool Validate(object value)
    {
        // A field that is not required always passes, whatever the value.
        return !Field.required || value != null;
    }
}

public class RequiredFieldValidation(ResponseActivitySectionField field) : ActivityFieldValidation(field)
{
    public override bool Validate(object value)
    {
        if (value is string stringValue)
        {
            // Unlike the base rule, an empty string fails here.
            return !string.IsNullOrEmpty(stringValue);
        }

        return value != null;
    }
}

public class IntValidation(ResponseActivitySectionField field) : ActivityFieldValidation(field)
{
    public override string Message => string.Format(AppResources.IntValidation,
        Field.fieldValue?.intValue?.minValue, Field.fieldValue?.intValue?.maxValue);

    public override bool Validate(object value)
    {
        // The check reads the field's stored integer text, not the value argument.
        if (Field.fieldValue?.intValue == null)
        {
            return false;
        }

        var fieldValue = Field.fieldValue.intValue.Value;

        if (string.IsNullOrEmpty(fieldValue))
        {
            // An empty entry is set to null and passes, so an optional integer can be cleared.
            Field.fieldValue.intValue.Value = null;
            return true;
        }

        if (!int.TryParse(fieldValue, out var intValue))
        {
            return false;
        }

        // With minValue 1 and maxValue "10", "5" passes and "11" fails, and a null maxValue allows
        // values up to int.MaxValue.
        return intValue >= Field.fieldValue.intValue.minValue &&
               intValue <= int.Parse(Field.fieldValue.intValue.maxValue ?? int.MaxValue.ToString());
    }
}

public class ListValidation(ResponseActivitySectionField field) : ActivityFieldValidation(field)
{
    public override bool Validate(object value)
    {
        var required = Field.required;
        var hasSelect = Field.fieldValue.listValue.HasSelectPlaceholder();
        // A required list fails only while its placeholder entry is still there.
        return !required || !hasSelect;
    }
}
