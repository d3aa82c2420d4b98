/* A stand-in for the Windows user32.dll: the window, device-context and keyboard-hook functions
   that the add-on and the browser stand-in call, on X11 and libgdiplus. A window handle is an X
   window id, as under Mono; a DC is a libgdiplus graphics, as gdi32.dll (libgdiplus) takes it. */
#include <X11/Xlib.h>
#include <stdint.h>

typedef struct { int left, top, right, bottom; } RECT;
typedef int (*HOOKPROC)(int nCode, intptr_t wParam, intptr_t lParam);
int GdipCreateFromXDrawable_linux(Drawable drawable, Display *display, void **graphics);
int GdipDeleteGraphics(void *graphics);

#define MAX_HOOKS 64
static HOOKPROC hooks[MAX_HOOKS];
static Display *display;

static Display *connection(void) {
  if (!display) display = XOpenDisplay(NULL);
  return display;
}

/* Mono draws a control's client area in the X window of its handle and its frame in the parent:
   the parent is the whole window, unless the handle is already a top-level window. */
static Window whole(Window w) {
  Window root, parent, *children;
  unsigned n;
  if (!XQueryTree(connection(), w, &root, &parent, &children, &n)) return w;
  if (children) XFree(children);
  return parent == root ? w : parent;
}

static int rect(Window w, RECT *r, int screen) {
  XWindowAttributes a;
  Window child;
  if (!XGetWindowAttributes(connection(), w, &a)) return 0;
  r->left = r->top = 0;
  if (screen) XTranslateCoordinates(connection(), w, a.root, 0, 0, &r->left, &r->top, &child);
  r->right = r->left + a.width;
  r->bottom = r->top + a.height;
  return 1;
}

int GetClientRect(Window hWnd, RECT *r) { return rect(hWnd, r, 0); }
int GetWindowRect(Window hWnd, RECT *r) { return rect(whole(hWnd), r, 1); }

static void *dc(Window w) {
  void *graphics = 0;
  XSync(connection(), False);
  GdipCreateFromXDrawable_linux(w, connection(), &graphics);
  return graphics;
}

void *GetDC(Window hWnd) { return dc(hWnd); }
void *GetWindowDC(Window hWnd) { return dc(whole(hWnd)); }
int ReleaseDC(Window hWnd, void *hDC) { return GdipDeleteGraphics(hDC) == 0; }

/* Keyboard hooks: the handle is the slot's index plus one. */
int SetWindowsHookEx(int idHook, HOOKPROC lpfn, void *hInstance, int threadId) {
  for (int i = 0; i < MAX_HOOKS; i++) {
    if (!hooks[i]) { hooks[i] = lpfn; return i + 1; }
  }
  return 0;
}

int UnhookWindowsHookEx(int hHook) {
  if (hHook < 1 || hHook > MAX_HOOKS || !hooks[hHook - 1]) return 0;
  hooks[hHook - 1] = 0;
  return 1;
}

int CallNextHookEx(int hHook, int nCode, intptr_t wParam, intptr_t lParam) { return 0; }

/* Called by the browser stand-in for each key-down and key-up: every installed hook gets the
   virtual key in turn, as Windows calls a thread's hooks. lParam holds a repeat count of
   1 and, when the key is released, bits 30 and 31. */
void DeliverKey(int virtualKey, int released) {
  intptr_t lParam = released ? (intptr_t)(int32_t)0xC0000001u : 1;
  for (int i = MAX_HOOKS - 1; i >= 0; i--) {
    if (hooks[i]) hooks[i](0, virtualKey, lParam);
  }
}
