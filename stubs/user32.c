/* Stand-in for Windows' user32.dll (built as libuser32.so): the three window calls the project
   makes, each handed to the CAD stand-in (Window.cs) that owns the handle, through the
   callbacks it gives once through SetWindowCallbacks. An unknown handle gets 0, as on Windows. */
#include <stdint.h>

typedef unsigned (*ThreadProcessIdFn)(intptr_t hwnd, unsigned *processId);
typedef int (*ForegroundFn)(intptr_t hwnd);
typedef int (*PostMessageFn)(intptr_t hwnd, unsigned msg, intptr_t wParam, intptr_t lParam);

static ThreadProcessIdFn threadProcessId;
static ForegroundFn foreground;
static PostMessageFn postMessage;

void SetWindowCallbacks(ThreadProcessIdFn t, ForegroundFn f, PostMessageFn p)
{
    threadProcessId = t;
    foreground = f;
    postMessage = p;
}

unsigned GetWindowThreadProcessId(intptr_t hwnd, unsigned *processId)
{
    *processId = 0;
    return threadProcessId ? threadProcessId(hwnd, processId) : 0;
}

int SetForegroundWindow(intptr_t hwnd)
{
    return foreground ? foreground(hwnd) : 0;
}

int PostMessage(intptr_t hwnd, unsigned msg, intptr_t wParam, intptr_t lParam)
{
    return postMessage ? postMessage(hwnd, msg, wParam, lParam) : 0;
}
