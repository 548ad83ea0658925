/*
 * Lists the device models as a plain enum with no explicit values, so each member's number is its
 * position counting from zero, and X24 is the default; inserting or reordering members renumbers
 * every member after that point.
 */
namespace NorneRa.Core.Devices;

/// <summary>
/// A device model.
/// </summary>
public enum DeviceModel
{
    X24,
    XR6,
    FX3,
    SC3,
    BS1,
    Inferno,
    IF1,
    FX7,
    HammerJack,
    TurkeyPro,
    MelkPro,
    BuckPro,
    Patriot,
    Sncm,
    HammerJack2,
    X1,
    XOne,
    HellCat,
    Prowler,
    XWave,
    X2s,
    XWaveX2,
    XWaveX2S,
    Shk,
    ShkWv1,
    Sc6,
    Trk,
    Pb3,
    Fusion,
    FX5,
    SC5,
    SP1,
    SPF,
    X1A,
    X1B,
    X1C,
    WF1,
    HF1,
    FRS,
    NX3,
    NX4,
    GX7,
    PB1,
    FUR,
    PB2,
    CSA,
    KRA,
    CSB,
    XFire,
    Csc,
    Kr2,
    HellCatPro,
    HiJack,
    Scp2,
    SnowPro
}
