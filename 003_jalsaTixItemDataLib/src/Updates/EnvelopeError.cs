/*
 * Envelope errors, where None is 0 and seven other members run from Empty to BadSignature.
 */
namespace jalsaTix.ItemDataLib.Updates
{
    public enum EnvelopeError
    {
        None, Empty, TooLarge, NotJson, UnsupportedFormat, BadEnvelope, NoTrustedSignature, BadSignature
    }
}
