/*
 * Pairs an optional error message with optional context text.
 */
namespace Selvaro.Model
{
    public class ValidationError
    {
        public string? Error { get; set; }
        public string? Context { get; set; }
    }
}
