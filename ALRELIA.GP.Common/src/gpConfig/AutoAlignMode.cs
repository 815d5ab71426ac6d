/*
 * Settings stores and parses these by name, and each name also forms an "AASettings_" key.
 */
namespace ALRELIA.GP.gpConfig
{
    public enum AutoAlignMode
    {
        Auto,
        Manual,
        Center,
        Offset,
        Live_DLA,
        Cat_DLA,
        Severity,
        Special,
        SmartWithManualBackup,
        Strict,
        StrictManual
    }
}
