/* Stand-in for the two Windows API calls that PDFController32 makes (GetConsoleWindow from
   kernel32.dll, ShowWindow from user32.dll). Mono maps those DLLs to this library through
   PDFController32.exe.config; a Windows build calls the real DLLs. There is no console window to
   hide here, so the calls return "no window" and "was not visible". */
#include <stddef.h>

void *GetConsoleWindow(void) { return NULL; }

int ShowWindow(void *hWnd, int nCmdShow) { (void)hWnd; (void)nCmdShow; return 0; }
