/* Stand-in for the Windows mouse calls of user32.dll and for DeleteObject of gdi32.dll.
   Built by Stubs.csproj into libuser32.so. SetCursorPos keeps the position, GetCursorPos returns
   it, mouse_event prints one line to stderr naming the button events and the position.
   DeleteObject releases a handle made by Bitmap.GetHbitmap, which under Mono is a GDI+ image. */
#include <stdio.h>
#include <dlfcn.h>

#define MOUSEEVENTF_LEFTDOWN   0x0002
#define MOUSEEVENTF_LEFTUP     0x0004
#define MOUSEEVENTF_RIGHTDOWN  0x0008
#define MOUSEEVENTF_RIGHTUP    0x0010
#define MOUSEEVENTF_MIDDLEDOWN 0x0020
#define MOUSEEVENTF_MIDDLEUP   0x0040

typedef struct { int x; int y; } POINT;

static POINT cursor;

void SetCursorPos(int x, int y)
{
    cursor.x = x;
    cursor.y = y;
}

int GetCursorPos(POINT *point)
{
    *point = cursor;
    return 1;
}

void mouse_event(int flags, int dx, int dy, int data, void *extraInfo)
{
    static const struct { int flag; const char *name; } events[] = {
        { MOUSEEVENTF_LEFTDOWN, "LEFTDOWN" }, { MOUSEEVENTF_LEFTUP, "LEFTUP" },
        { MOUSEEVENTF_RIGHTDOWN, "RIGHTDOWN" }, { MOUSEEVENTF_RIGHTUP, "RIGHTUP" },
        { MOUSEEVENTF_MIDDLEDOWN, "MIDDLEDOWN" }, { MOUSEEVENTF_MIDDLEUP, "MIDDLEUP" } };
    fprintf(stderr, "mouse_event");
    for (unsigned i = 0; i < sizeof events / sizeof events[0]; i++)
        if (flags & events[i].flag)
            fprintf(stderr, " %s", events[i].name);
    fprintf(stderr, " at %d,%d\n", cursor.x, cursor.y);
    fflush(stderr);
}

int DeleteObject(void *handle)
{
    static int (*dispose)(void *);
    if (!dispose) {
        void *gdiplus = dlopen("libgdiplus.so.0", RTLD_LAZY);
        if (gdiplus)
            dispose = (int (*)(void *))dlsym(gdiplus, "GdipDisposeImage");
    }
    return dispose && handle && dispose(handle) == 0;
}
