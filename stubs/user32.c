/*
 * Stand-in for the one call Ark Master's editor makes into Windows' user32.dll. Built as
 * libuser32.so, which Mono finds for user32.dll on LD_LIBRARY_PATH. Under Mono's X11 WinForms a
 * window handle is an X window id, so SetParent reparents the X window on its own display
 * connection and returns the previous parent.
 */
#include <X11/Xlib.h>

void *SetParent(void *child, void *parent) {
  static Display *display;
  Window root, previous, *children;
  unsigned int count;
  if (!display && !(display = XOpenDisplay(NULL))) return NULL;
  if (!XQueryTree(display, (Window)child, &root, &previous, &children, &count)) return NULL;
  if (children) XFree(children);
  XReparentWindow(display, (Window)child, (Window)parent, 0, 0);
  XSync(display, False);
  return (void *)previous;
}
