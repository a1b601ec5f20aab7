/*
 * Holds the point values, win target, return time and weights for a match. The host builds it from
 * config with FromConfig and sends it with Write, and clients rebuild it with Read. Hildir gives
 * the points for one Hildir chest kind and CaptureValue the points for a captured flag.
 */
namespace CaptureTheFlag;

/// <summary>Every scoring/timing knob, live on the host and mirrored to clients.</summary>
internal sealed class ScoreValues
{
    public int RedFlag = 1;
    public int BlueFlag = 1;
    public int Brass = 1;
    public int Silver = 1;
    public int Bronze = 1;
    public int WinTarget = 32;
    public float ReturnMinutes = 60f;
    public float RedWeight;
    public float BlueWeight;
    public float BrassWeight;
    public float SilverWeight;
    public float BronzeWeight;

    /// <summary>
    /// Flags and None score 0 here, so only Hildir kinds add value in StoredValue.
    /// </summary>
    public int Hildir(Kind k)
    {
        switch (k)
        {
            case Kind.Brass: return Brass;
            case Kind.Silver: return Silver;
            case Kind.Bronze: return Bronze;
            default: return 0;
        }
    }

    /// <summary>
    /// The setting is chosen crosswise: a blue flag returns RedFlag, and any other side returns
    /// BlueFlag.
    /// </summary>
    public int CaptureValue(Side flagColor) => flagColor == Side.Blue ? RedFlag : BlueFlag;

    public static ScoreValues FromConfig()
    {
        ScoreValues v = new ScoreValues
        {
            RedFlag = Cfg.RedFlagValue.Value,
            BlueFlag = Cfg.BlueFlagValue.Value,
            Brass = Cfg.BrassValue.Value,
            Silver = Cfg.SilverValue.Value,
            Bronze = Cfg.BronzeValue.Value,
            WinTarget = Cfg.WinTarget.Value,
            ReturnMinutes = Cfg.ReturnMinutes.Value
        };
        // The five weights do not come from config; Content.ResolveWeights fills them through out
        // parameters.
        Content.ResolveWeights(out v.RedWeight, out v.BlueWeight, out v.BrassWeight, out v.SilverWeight,
            out v.BronzeWeight);
        return v;
    }

    /// <summary>
    /// Order here and in Read must match exactly: six ints, then six floats. A field added to one
    /// must be added to the other in the same position.
    /// </summary>
    public void Write(ZPackage p)
    {
        p.Write(RedFlag);
        p.Write(BlueFlag);
        p.Write(Brass);
        p.Write(Silver);
        p.Write(Bronze);
        p.Write(WinTarget);
        p.Write(ReturnMinutes);
        p.Write(RedWeight);
        p.Write(BlueWeight);
        p.Write(BrassWeight);
        p.Write(SilverWeight);
        p.Write(BronzeWeight);
    }

    public static ScoreValues Read(ZPackage p) => new ScoreValues
    {
        RedFlag = p.ReadInt(),
        BlueFlag = p.ReadInt(),
        Brass = p.ReadInt(),
        Silver = p.ReadInt(),
        Bronze = p.ReadInt(),
        WinTarget = p.ReadInt(),
        ReturnMinutes = p.ReadSingle(),
        RedWeight = p.ReadSingle(),
        BlueWeight = p.ReadSingle(),
        BrassWeight = p.ReadSingle(),
        SilverWeight = p.ReadSingle(),
        BronzeWeight = p.ReadSingle()
    };
}
