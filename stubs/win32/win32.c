/* Stand-in for the kernel32 and user32 entry points that ElroVia calls and that Mono lacks off
   Windows (SetDllDirectory in Program.Main, ReleaseCapture and SendMessage for "drag"). They do
   nothing and report success: there is no loader path to set and no window manager to ask for a
   drag. ElroVia.exe.config maps the two DLL names to this library. */
int SetDllDirectory(const void *path) { return 1; }
int ReleaseCapture(void) { return 1; }
void *SendMessage(void *window, int message, void *wparam, void *lparam) { return 0; }
