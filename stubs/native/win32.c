/* Stand-in for the Windows API (kernel32.dll, user32.dll) under Mono on Linux.
 * Mapped with <dllmap> in each program's App.config. Only the entry points the code calls. */
#include <stdint.h>
#include <stdio.h>

/* A console program has no window here: the handle is null. */
void *GetConsoleWindow(void) { return 0; }

/* Nothing to show or hide without a window; returns whether the window was visible before. */
int ShowWindow(void *hWnd, int nCmdShow) { (void)hWnd; (void)nCmdShow; return 0; }

/* Nothing sleeps here: the state asked for is recorded, and the previous one returned as Windows
 * does (never 0, which would mean failure; a thread starts with ES_CONTINUOUS). */
static uint32_t executionState = 0x80000000u;
uint32_t SetThreadExecutionState(uint32_t esFlags)
{
    uint32_t previous = executionState;
    executionState = esFlags;
    fprintf(stderr, "SetThreadExecutionState(0x%08x)\n", esFlags);
    return previous;
}
