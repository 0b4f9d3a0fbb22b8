/*
 * Declares enums for four sets of choices and one package-name string constant; BFFilmGrainMode
 * starts at -1, so its values cannot serve directly as zero-based indexes.
 */
namespace RENLELIO.Controller;

public enum BFFilmGrainMode
{
    None = -1,
    MenusOnly = 0,
    Full = 1,
}

internal static class ControllerInfo
{
    public const string Package = "VelroRex";
}

internal enum EsfCruiserMute
{
    Off = 0,
    KeepRadio = 1,
    All = 2,
}

public enum JetpackMidAir
{
    Off = 0,
    OnlyTooHigh = 1,
    Always = 2,
    DontChange = 3,
}

public enum ShadowPreset
{
    Quality = 0,
    Balanced = 1,
    Potato = 2,
    Custom = 3,
}
