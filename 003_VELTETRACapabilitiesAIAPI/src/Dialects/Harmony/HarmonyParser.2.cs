namespace VELTETRA.Capabilities.AI.API.Dialects.Harmony;

public enum HarmonyChannel
{
    Unknown,
    Analysis,
    Commentary,
    Final,
}

public enum HarmonyStatus
{
    Normal,
    Call,
    Return,
}
