/*
 * Declares pointer callbacks for a display, with positions given as relative coordinates.
 * mouseMove also passes the movement deltas, and mouseDown marks a right-button press, which
 * defaults to false.
 */
namespace GalmeTix.Interfaces
{
    public interface IDisplayInteractionListener
    {
        void positionTouched(float relativePositionX, float relativePositionY);

        void positionDoubleTouched(float relativePositionX, float relativePositionY);
        void mouseDown(float relativePositionX, float relativePositionY, bool rightButton = false);
        void mouseUp(float relativePositionX, float relativePositionY);
        void mouseMove(float relativePositionX, float relativePositionY, float deltaX, float deltaY);
        void zoom(float scale);
    }
}
