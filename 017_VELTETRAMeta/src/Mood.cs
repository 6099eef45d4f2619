namespace VELTETRA.Meta;

public enum Mood
{
    Normal,
    Disappointed,
    Screaming
}
