/* Stand-in for the Win32 functions that WhiteHat calls (kernel32 SetDllDirectory, user32
   SetProcessDPIAware and ShowWindow), which Linux does not have. The build compiles it to
   libwin32.so, and WhiteHat.exe.config maps both DLLs to it under Mono. Each call does nothing
   and reports success. */
int SetDllDirectory(const void *path) { return 1; }
int SetProcessDPIAware(void) { return 1; }
int ShowWindow(void *hwnd, int command) { return 1; }
