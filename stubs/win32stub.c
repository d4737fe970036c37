/*
 * Stand-in for the Windows desktop (user32.dll, gdi32.dll) under Mono on Linux: exactly the seven
 * calls that ULWLib.SetPerPixelAlphaForm.SetBitmap makes. It hands out device contexts and success
 * and draws nothing. DeleteObject frees the libgdiplus image that Mono's Bitmap.GetHbitmap hands
 * out, as DeleteObject frees the bitmap on Windows.
 * Build: gcc -shared -fPIC -o stubs/libwin32stub.so stubs/win32stub.c -lgdiplus
 */
#include <stdlib.h>

int GdipDisposeImage(void *image);

typedef struct { void *selected; } DC;

/* user32.dll */
void *GetDC(void *hwnd) { return calloc(1, sizeof(DC)); }
int ReleaseDC(void *hwnd, void *hdc) { free(hdc); return 1; }
int UpdateLayeredWindow(void *hwnd, void *hdcDst, void *pptDst, void *psize, void *hdcSrc,
	void *pptSrc, int crKey, void *pblend, int dwFlags) { return 1; }

/* gdi32.dll */
void *CreateCompatibleDC(void *hdc) { return calloc(1, sizeof(DC)); }
int DeleteDC(void *hdc) { free(hdc); return 1; }

void *SelectObject(void *hdc, void *obj)
{
	void *old = ((DC *)hdc)->selected;
	((DC *)hdc)->selected = obj;
	return old;
}

int DeleteObject(void *obj) { return GdipDisposeImage(obj) == 0; }
