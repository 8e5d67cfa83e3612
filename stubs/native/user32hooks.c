/* Stand-in for the window hooks of user32.dll that MessageBoxManager calls: a hook is handed a
   handle and never called, so message boxes keep the captions Mono draws. */
#include <stdint.h>

static intptr_t lastHook = 0;

intptr_t SetWindowsHookEx(int idHook, void *proc, intptr_t module, int threadId)
{
    return ++lastHook;
}

int UnhookWindowsHookEx(intptr_t hook)
{
    return hook != 0;
}

intptr_t CallNextHookEx(intptr_t hook, int code, intptr_t wParam, intptr_t lParam)
{
    return 0;
}
