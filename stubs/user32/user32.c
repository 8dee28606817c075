/* Stand-in for the two calls of Windows' user32.dll that SetupForm makes to drag its borderless
   window. Mono on Linux lacks them; here both succeed and do nothing: moving the window is the
   Windows host's work, not rebuilt here. Built as user32.dll beside the setup exe. */
int ReleaseCapture(void) { return 1; }

void *SendMessage(void *hwnd, int msg, void *wparam, void *lparam) { return 0; }
