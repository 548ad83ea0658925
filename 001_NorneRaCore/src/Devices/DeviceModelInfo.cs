/*
 * Maps a device model to its short lowercase image name; several models share one name, and any
 * model not listed falls back to its enum name in lowercase.
 */
namespace NorneRa.Core.Devices;

public static class DeviceModelInfo
{
    public static string ImageName(this DeviceModel model) => model switch
    {
        DeviceModel.Inferno => "if1",
        DeviceModel.SPF => "sp1",
        DeviceModel.XOne => "x1",
        DeviceModel.XWaveX2 or DeviceModel.XWaveX2S => "xwave",
        DeviceModel.Shk or DeviceModel.ShkWv1 => "shockwave",
        DeviceModel.Sc6 => "sscp",
        DeviceModel.Trk => "truckpro",
        DeviceModel.CSA or DeviceModel.CSB => "cs24a",
        DeviceModel.Csc => "cs24c",
        _ => model.ToString().ToLowerInvariant(),
    };
}
