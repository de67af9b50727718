/* Stand-in for Windows' user32.dll, for running the program under Mono on Linux, where
   "user32.dll" is looked up as libuser32.so. Only the functions the program calls (class Native):
   hotkey registration and the DPI and foreground calls succeed, and no key is reported held.
   No key press reaches a hotkey here; WM_HOTKEY is sent to HostForm to take that path. */

int RegisterHotKey(void *hwnd, int id, unsigned int modifiers, unsigned int vk) { return 1; }

int UnregisterHotKey(void *hwnd, int id) { return 1; }

int SetProcessDPIAware(void) { return 1; }

int SetProcessDpiAwarenessContext(void *value) { return 1; }

int AllowSetForegroundWindow(int process_id) { return 1; }

int SetForegroundWindow(void *hwnd) { return 1; }

short GetKeyState(int virtual_key) { return 0; }
