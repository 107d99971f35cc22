/* Stand-in for Windows' user32.dll, which Linux lacks: the three functions that Program.cs imports,
   and RegisterForegroundWindow, through which the PowerPoint stand-in's running slide show
   becomes the foreground window that the keys reach. */
#include <stddef.h>

typedef void (*Window)(unsigned char key);

static Window foreground;

/* window gets each key from now on; NULL: the keys reach nothing */
void RegisterForegroundWindow(Window window)
{
    foreground = window;
}

/* This system has no console window to find */
void *FindWindow(const char *lpClassName, const char *lpWindowName)
{
    return NULL;
}

int ShowWindow(void *hWnd, int nCmdShow)
{
    return 0;
}

/* Hands the key to the foreground window, if there is one */
unsigned int keybd_event(unsigned char bVk, unsigned char bScan, int dwFlags, int dwExtraInfo)
{
    if (foreground != NULL)
    {
        foreground(bVk);
    }
    return 0;
}
