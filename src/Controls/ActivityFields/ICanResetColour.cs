/*
 * Declares a settable flag for controls whose colour can be reset.
 */
namespace Selvaro.Controls.ActivityFields
{
    public interface ICanResetColour
    {
        bool CanResetColour { get; set; }
    }
}
