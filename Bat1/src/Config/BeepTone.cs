/*
 * Twelve byte-valued sounds: eight tones (0–7), then four melodies (8–11).
 */
namespace Bat1.Config
{
    public enum BeepTone : byte
    {
        Tone1,
        Tone2,
        Tone3,
        Tone4,
        Tone5,
        Tone6,
        Tone7,
        Tone8,
        Melody1,
        Melody2,
        Melody3,
        Melody4
    }
}
