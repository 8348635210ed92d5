/* Stand-in for the user32.dll and dwmapi.dll functions that DesktopWindow imports, built into
   libuser32.so and libdwmapi.so beside the exe for Mono. There is no Windows frame here, so each
   call succeeds and does nothing: the window is never zoomed and every metric is zero. */
int DwmSetWindowAttribute(void *window, int attribute, int *value, int size) { return 0; }
int GetSystemMetrics(int index) { return 0; }
int IsZoomed(void *window) { return 0; }
int ReleaseCapture(void) { return 1; }
void *SendMessage(void *window, int message, void *wParam, void *lParam) { return 0; }
int SetWindowPos(void *window, void *after, int x, int y, int width, int height, unsigned flags) { return 1; }
