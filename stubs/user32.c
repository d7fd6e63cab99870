/* Stand-in for the Windows user32 library on this host: a plain notification area with one
   icon window, so that the tray refresh after the kill step runs through. Built as
   libuser32.so, which Mono loads for [DllImport("user32")]. */
#include <stddef.h>

#define TRAY_WINDOW ((void *)0x10)
#define ICON_WINDOW ((void *)0x20)

typedef int (*enum_proc)(void *hwnd, int lParam);

struct rect
{
    int left, top, right, bottom;
};

void *FindWindow(const char *class_name, const char *window_name)
{
    return TRAY_WINDOW;
}

void *FindWindowEx(void *parent, void *child_after, const char *class_name, const char *window_name)
{
    return TRAY_WINDOW;
}

int EnumChildWindows(void *parent, enum_proc callback, int lParam)
{
    callback(ICON_WINDOW, lParam);
    return 1;
}

int GetClientRect(void *hwnd, struct rect *rect)
{
    rect->left = rect->top = 0;
    rect->right = rect->bottom = 16;
    return 1;
}

int PostMessage(void *hwnd, unsigned int message, int wParam, int lParam)
{
    return 1;
}
