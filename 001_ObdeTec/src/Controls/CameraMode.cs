/*
 * Three camera modes: Normal, the default zero value, OnlyCamera and OnlyPhoto.
 */
namespace ObdeTec.Controls
{
    public enum CameraMode
    {
        Normal,
        OnlyCamera,
        OnlyPhoto,
    }
}
