/*
 * Stand-in for the Windows console calls of NativeMethods (kernel32 GetConsoleWindow and
 * AllocConsole, user32 ShowWindow). Off Windows the program's console is the terminal it was
 * started from, which is always there and cannot be hidden, so each call only reports success.
 * The program's App.config maps the three entry points here for Mono.
 */
void *GetConsoleWindow(void) { return (void *)1; }
int AllocConsole(void) { return 1; }
int ShowWindow(void *hWnd, int nCmdShow) { return 1; }
