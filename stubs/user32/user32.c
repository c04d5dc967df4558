/*
 * Stand-in for Windows' user32 input injection, which Linux lacks. PriveVel's host calls
 * SetCursorPos, mouse_event and keybd_event as on Windows; built as libuser32.so and found by
 * Mono through LD_LIBRARY_PATH, this file does the same on the X display through XTest.
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>

static Display *display;

static Display *open_display(void)
{
    if (!display) display = XOpenDisplay(NULL);
    return display;
}

int SetCursorPos(int x, int y)
{
    if (!open_display()) return 0;
    XTestFakeMotionEvent(display, -1, x, y, CurrentTime);
    XFlush(display);
    return 1;
}

/* Windows' MOUSEEVENTF_* flags: button downs are 0x2, 0x8, 0x20 (each up is the next bit),
   the wheel is 0x800 with data in multiples of 120 (positive away from the user). */
void mouse_event(unsigned int flags, int dx, int dy, int data, void *extra)
{
    static const unsigned int downs[] = {0x2, 0x8, 0x20};
    static const unsigned int buttons[] = {1, 3, 2};
    if (!open_display()) return;
    for (int i = 0; i < 3; i++) {
        if (flags & downs[i]) XTestFakeButtonEvent(display, buttons[i], True, CurrentTime);
        if (flags & (downs[i] << 1)) XTestFakeButtonEvent(display, buttons[i], False, CurrentTime);
    }
    if (flags & 0x800) {
        int notches = data / 120, button = data > 0 ? 4 : 5;
        if (notches < 0) notches = -notches;
        for (int i = 0; i < (notches ? notches : data != 0); i++) {
            XTestFakeButtonEvent(display, button, True, CurrentTime);
            XTestFakeButtonEvent(display, button, False, CurrentTime);
        }
    }
    XFlush(display);
}

/* Windows virtual-key codes to X key symbols: letters and digits share their ASCII codes. */
static KeySym key_symbol(unsigned char key)
{
    if ((key >= '0' && key <= '9') || (key >= 'A' && key <= 'Z')) return key + (key >= 'A' ? 32 : 0);
    if (key >= 0x70 && key <= 0x7B) return XK_F1 + (key - 0x70);
    if (key >= 0x60 && key <= 0x69) return XK_KP_0 + (key - 0x60);
    switch (key) {
    case 0x08: return XK_BackSpace;
    case 0x09: return XK_Tab;
    case 0x0D: return XK_Return;
    case 0x10: case 0xA0: return XK_Shift_L;
    case 0xA1: return XK_Shift_R;
    case 0x11: case 0xA2: return XK_Control_L;
    case 0xA3: return XK_Control_R;
    case 0x12: case 0xA4: return XK_Alt_L;
    case 0xA5: return XK_Alt_R;
    case 0x14: return XK_Caps_Lock;
    case 0x1B: return XK_Escape;
    case 0x20: return XK_space;
    case 0x21: return XK_Page_Up;
    case 0x22: return XK_Page_Down;
    case 0x23: return XK_End;
    case 0x24: return XK_Home;
    case 0x25: return XK_Left;
    case 0x26: return XK_Up;
    case 0x27: return XK_Right;
    case 0x28: return XK_Down;
    case 0x2D: return XK_Insert;
    case 0x2E: return XK_Delete;
    case 0x5B: return XK_Super_L;
    case 0xBA: return XK_semicolon;
    case 0xBB: return XK_equal;
    case 0xBC: return XK_comma;
    case 0xBD: return XK_minus;
    case 0xBE: return XK_period;
    case 0xBF: return XK_slash;
    case 0xC0: return XK_grave;
    case 0xDB: return XK_bracketleft;
    case 0xDC: return XK_backslash;
    case 0xDD: return XK_bracketright;
    case 0xDE: return XK_apostrophe;
    default: return NoSymbol;
    }
}

/* flags: KEYEVENTF_KEYUP (0x2) releases the key. */
void keybd_event(unsigned char key, unsigned char scan, unsigned int flags, void *extra)
{
    KeySym symbol = key_symbol(key);
    KeyCode code;
    if (!open_display() || symbol == NoSymbol || !(code = XKeysymToKeycode(display, symbol))) return;
    XTestFakeKeyEvent(display, code, !(flags & 0x2), CurrentTime);
    XFlush(display);
}
