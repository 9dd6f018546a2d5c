using SolnoLor.RenderingCommon.Graphical2DPrimitives;

namespace SolnoLor.RenderingCommon {

    /// <summary>
    /// Renderer that keeps numbered back buffers and tracks how much image memory they use.
    /// </summary>
    public interface IBackBufferSupportedRenderer
    {
        /// <summary>
        /// While true, added objects go to the back-buffer renderer.
        /// </summary>
        bool ActivateAddingObjectsToBackBufferRenderer { set; }

        // background images are hold in memory
        long MaximumAvailableImageMemoryInBytes { get; }

        /// <summary>
        /// Bytes currently held by back-buffer images.
        /// </summary>
        long CurrentlyUsedImageMemoryInBytes { get; }

        /// <summary>
        /// Used memory relative to the available maximum.
        /// </summary>
        float RelativeImageMemoryUsage { get; }


        /// <summary>
        /// create a new BackBuffer and set it as active.
        /// </summary>
        /// <param name="backBufferImageId"></param>
        /// <param name="imageWidth"></param>
        /// <param name="imageHeight"></param>
        void createNewBackBuffer(int backBufferImageId, int imageWidth, int imageHeight);

        /// <summary>
        /// activate an existing BackBuffer in the predefined list of BackBuffers
        /// </summary>
        /// <param name="backBufferImageId"></param>
        /// <returns>false if no back buffer is in the list</returns>
        bool activateExistingBackBuffer(int backBufferImageId);

        /// <summary>
        /// True if a back buffer is stored under that ID in the predefined list of back buffers
        /// </summary>
        /// <param name="backBufferImageID"></param>
        /// <returns></returns>
        bool hasBackBufferImageForId(int backBufferImageID);

        /// <summary>
        /// delete BackBuffer in the predefined list of BackBuffers and free its image, but do not change the currently active BackBuffer
        /// </summary>
        /// <param name="backBufferImageID"></param>
        void freeBackBufferImage(int backBufferImageID);


        /// <summary>
        /// remove all BackBuffers from the predefined list
        /// </summary>
        void removeAllBackBuffers();


        /// <summary>
        /// draws the currently active back buffer
        /// </summary>
        void renderBackbuffer();

        /// <summary>
        /// Returns the back buffer stored under the given id.
        /// </summary>
        BackBuffer getBackbufferImage(int Id);


        /// <summary>
        /// Creates an off-screen renderer of the given pixel size.
        /// </summary>
        I2DPrimitivesToBitmapRenderer createBitmapRenderer(int width, int height);

 

        /// <summary>
        /// free the memory used by the picture buffer of this renderer
        /// </summary>
        void freeMemory();

    }
}
