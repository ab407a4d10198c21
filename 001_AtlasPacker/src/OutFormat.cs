/*
 * Enumerates image output formats, listing jpeg and jpg as separate members.
 */
namespace AtlasPacker
{
    public enum OutFormat
    {
        png,
        tga,
        bmp,
        tiff,
        jpeg,
        jpg,
        gif
    }
}
