/*
 * Exposes a count of master layers and a settable current one.
 */
namespace SolnoLor.RenderingCommon {
    public interface IMasterLayerSupportedRenderer
    {
        int NumMasterLayers { get; }

        int MasterLayer { get; set; }


    }
}
