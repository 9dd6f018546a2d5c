using SolnoLor.Common.DataObjects;

namespace SolnoLor.RenderingCommon
{
    /// <summary>
    /// Canvas renderer that draws into an image the caller can obtain.
    /// </summary>
    public interface IImageRenderer : ICanvasRenderer
    {
        ///<summary>
        /// Obtain image stored in the renderer
        ///</summary>
        object getImage();

        ///<summary>
        /// Obtain resized image stored in the renderer
        ///</summary>
        object getResizedImage(float scale);

        /// <summary>
        /// Throw away an image to free memory
        /// </summary>
        /// <returns>
        /// True, if image could be released
        ///</returns>
        bool releaseImage(object image);


        /// <summary>
        /// Create a new image with the specified size. 
        /// </summary>
        /// <param name="newSize"></param>
        void createNewImage(SizeF_2D newSize);
    }

}
