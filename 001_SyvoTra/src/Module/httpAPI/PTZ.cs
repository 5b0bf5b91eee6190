/*
 * Direction and zoom commands with implicit values, Right 0 through ZoonOut 5.
 */
namespace SyvoTra.Module.httpAPI
{
    public enum PTZ
    {
        Right,
        Left,
        Up,
        Down,
        ZoomIn,
        ZoonOut
    }
}
