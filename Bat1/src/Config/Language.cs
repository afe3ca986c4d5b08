/*
 * Fourteen interface languages, stored as byte values 0–13 in declaration order.
 */
namespace Bat1.Config
{
    public enum Language : byte
    {
        Czech,
        Dutch,
        English,
        Finnish,
        French,
        German,
        Hungarian,
        Italian,
        Japanese,
        Polish,
        Portuguese,
        Russian,
        Spanish,
        Turkish
    }
}
