/*
 * Platform contract, fetched by Media.ScaleImage through DependencyService, returning image bytes
 * for a path, defaulting to 1280 by 720.
 */
namespace ObdeTec.Code
{
    public interface MediaInterface
    {
        byte[] ScaleImage(string path, int newWidth = 1280, int newHeight = 720);
    }
}
