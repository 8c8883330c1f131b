/*
 * Exposes the title Label of an activity field control.
 */
namespace Selvaro.Controls.ActivityFields
{
    public interface IFieldWithTitle
    {
        Label LabelTitle { get; }
    }
}
