/*
 * Names the input an extraction works from: none, text or image.
 */
namespace Selvaro.Model.API.NLP
{
    public enum ExtractionType
    {
        None,
        Text,
        Image,
    }
}
