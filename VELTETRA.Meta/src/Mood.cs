/*
 * Three distinct moods, where Happy, Sad and Mad equal Normal, Disappointed and Screaming.
 */
namespace VELTETRA.Meta;

public enum Mood
{
    Normal,
    Disappointed,
    Screaming,
    Happy = Normal,
    Sad = Disappointed,
    Mad = Screaming
}
