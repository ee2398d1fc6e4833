/* Stand-in for user32.dll's DestroyIcon, which Shell Monitor calls on each icon handle that
   Bitmap.GetHicon made. Under Mono that handle is a libgdiplus image, which this disposes. Built as
   stubs/libuser32.so with the machine's cc; Mono finds it through LD_LIBRARY_PATH. */
int GdipDisposeImage(void *image);

int DestroyIcon(void *icon)
{
    return GdipDisposeImage(icon) == 0;
}
