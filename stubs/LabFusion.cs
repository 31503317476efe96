/*
 * Plain stand-in for the LabFusion game library: the current level's barcode, set by the host.
 */
namespace LabFusion.Scene
{
    public static class FusionSceneManager
    {
        public static string Barcode { get; set; }
    }
}
