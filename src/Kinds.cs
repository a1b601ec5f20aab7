/*
 * Defines the tracked item kinds and possession states, and maps each kind to its prefab name,
 * side and label. Kind and ItemState are written as bytes in saves, and MapPins uses Kind values
 * as pin kinds, so the numeric values must not change.
 */
namespace CaptureTheFlag;

/// <summary>Kinds of tracked items: the two team flags and the three Hildir chests.</summary>
internal enum Kind : byte
{
    /// <summary>
    /// 255 keeps None outside the 0 to 4 range used by real kinds, both here and in byte casts.
    /// </summary>
    None = 255,
    RedFlag = 0,
    BlueFlag,
    Brass,
    Silver,
    Bronze
}

/// <summary>Possession states inside a world; every item is in exactly one at any moment.</summary>
internal enum ItemState : byte
{
    /// <summary>
    /// Stored as a byte, so existing values must keep their positions for saved data to keep its
    /// meaning.
    /// </summary>
    Carried,
    Ground,
    InTeamChest
}

/// <summary>Kind/side/prefab mapping, kept in one place so the three can never disagree.</summary>
internal static class Kinds
{
    internal static bool IsFlag(Kind k) => k == Kind.RedFlag || k == Kind.BlueFlag;

    internal static bool IsHildir(Kind k) => k == Kind.Brass || k == Kind.Silver || k == Kind.Bronze;

    /// <summary>
    /// Anything other than BlueFlag maps to Red, including Hildir kinds and None, so callers check
    /// IsFlag first, as Migration does.
    /// </summary>
    internal static Side FlagSide(Kind k) => k == Kind.BlueFlag ? Side.Blue : Side.Red;

    internal static Kind FlagOf(Side s) => s == Side.Blue ? Kind.BlueFlag : Kind.RedFlag;

    internal static string Prefab(Kind k)
    {
        switch (k)
        {
            case Kind.RedFlag: return Ids.RedFlag;
            case Kind.BlueFlag: return Ids.BlueFlag;
            case Kind.Brass: return Ids.Brass;
            case Kind.Silver: return Ids.Silver;
            case Kind.Bronze: return Ids.Bronze;
            default: return null;
        }
    }

    /// <summary>
    /// Inverse of Prefab; any unknown name, null included, gives None.
    /// </summary>
    internal static Kind FromPrefab(string name)
    {
        switch (name)
        {
            case Ids.RedFlag: return Kind.RedFlag;
            case Ids.BlueFlag: return Kind.BlueFlag;
            case Ids.Brass: return Kind.Brass;
            case Ids.Silver: return Kind.Silver;
            case Ids.Bronze: return Kind.Bronze;
            default: return Kind.None;
        }
    }

    internal static string Label(Kind k)
    {
        switch (k)
        {
            case Kind.RedFlag: return "Red flag";
            case Kind.BlueFlag: return "Blue flag";
            case Kind.Brass: return "Brass chest";
            case Kind.Silver: return "Silver chest";
            case Kind.Bronze: return "Bronze chest";
            default: return "";
        }
    }
}
