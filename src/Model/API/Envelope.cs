namespace Selvaro.Model.API
{
    public class Envelope
    {
        public EnvelopeHeader Header { get; set; }
    }
}
