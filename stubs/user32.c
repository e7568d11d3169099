/* Stand-in for Windows' user32.dll under Mono: the two functions that PttHelper.cs and payload.cs
   call. Key and mouse button states are read from the X display (Xvfb here). */
#include <stddef.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>

static Display *display;

/* Virtual-key codes of the usual named keys; Shift, Ctrl and Alt are held when either side is. */
static const struct { int key; KeySym sym, other; } named[] = {
    {0x08, XK_BackSpace}, {0x09, XK_Tab}, {0x0D, XK_Return}, {0x10, XK_Shift_L, XK_Shift_R},
    {0x11, XK_Control_L, XK_Control_R}, {0x12, XK_Alt_L, XK_Alt_R}, {0x13, XK_Pause},
    {0x14, XK_Caps_Lock}, {0x1B, XK_Escape}, {0x20, XK_space}, {0x21, XK_Prior}, {0x22, XK_Next},
    {0x23, XK_End}, {0x24, XK_Home}, {0x25, XK_Left}, {0x26, XK_Up}, {0x27, XK_Right},
    {0x28, XK_Down}, {0x2D, XK_Insert}, {0x2E, XK_Delete}, {0xA0, XK_Shift_L}, {0xA1, XK_Shift_R},
    {0xA2, XK_Control_L}, {0xA3, XK_Control_R}, {0xA4, XK_Alt_L}, {0xA5, XK_Alt_R},
};

static int held(const char keys[32], KeySym sym) {
    KeyCode code = sym ? XKeysymToKeycode(display, sym) : 0;
    return code && (keys[code / 8] >> (code % 8) & 1);
}

/* The high bit is set while the key is held. Mouse buttons: 1 left, 2 right, 4 middle. */
short GetAsyncKeyState(int key) {
    if (!display && !(display = XOpenDisplay(NULL))) return 0;
    if (key == 1 || key == 2 || key == 4) {
        Window root, child;
        int rootX, rootY, x, y;
        unsigned int mask;
        XQueryPointer(display, DefaultRootWindow(display), &root, &child, &rootX, &rootY, &x, &y, &mask);
        return mask & (key == 1 ? Button1Mask : key == 2 ? Button3Mask : Button2Mask) ? (short)0x8000 : 0;
    }
    KeySym sym = 0, other = 0;
    if (key >= 'A' && key <= 'Z') sym = XK_a + key - 'A';
    else if (key >= '0' && key <= '9') sym = XK_0 + key - '0';
    else if (key >= 0x60 && key <= 0x69) sym = XK_KP_0 + key - 0x60;
    else if (key >= 0x70 && key <= 0x87) sym = XK_F1 + key - 0x70;
    else for (size_t i = 0; i < sizeof named / sizeof *named; i++)
        if (named[i].key == key) { sym = named[i].sym; other = named[i].other; }
    char keys[32];
    XQueryKeymap(display, keys);
    return held(keys, sym) || held(keys, other) ? (short)0x8000 : 0;
}

int SetProcessDPIAware(void) { return 1; }
