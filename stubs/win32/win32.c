/*
 * Stand-in for the Windows API calls (user32, comctl32, Imm32) that Popup.cs,
 * ImageListEx.cs and ImeManager.cs import, for running under Mono on Linux.
 * Messages and the focus go through Mono's Windows Forms driver (XplatUI),
 * reached with the embedding API of the running mono; mouse_event moves the
 * pointer and presses the left button through XTest. It keeps the image
 * list's drag state and a simple IME whose composition string is set through
 * ImmSetCompositionStringW.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <string.h>

typedef int32_t BOOL;
typedef intptr_t HANDLE_T;

#define TRUE 1
#define FALSE 0

/* Structures */

typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;

typedef struct
{
    uint32_t dwIndex;
    uint32_t dwStyle;
    POINT ptCurrentPos;
    RECT rcArea;
} CANDIDATEFORM;

_Static_assert(sizeof(CANDIDATEFORM) == 32, "CANDIDATEFORM size");

/* user32: windows, keyboard */

/* Calls the static method of Mono's System.Windows.Forms.XplatUI; returns its unboxed result, or NULL. */
static void *XplatUI(const char *name, int count, void **args)
{
    static void *klass;
    static void *(*methodFromName)(void *, const char *, int);
    static void *(*invoke)(void *, void *, void **, void **);
    static void *(*unbox)(void *);
    void *method, *result, *exc = NULL;
    if (klass == NULL)
    {
        void *(*imageLoaded)(const char *) = dlsym(RTLD_DEFAULT, "mono_image_loaded");
        void *(*classFromName)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
        void *image = imageLoaded && classFromName ? imageLoaded("System.Windows.Forms") : NULL;
        methodFromName = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
        invoke = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
        unbox = dlsym(RTLD_DEFAULT, "mono_object_unbox");
        klass = image && methodFromName && invoke && unbox ? classFromName(image, "System.Windows.Forms", "XplatUI") : NULL;
        if (klass == NULL)
            return NULL;
    }
    method = methodFromName(klass, name, count);
    result = method ? invoke(method, NULL, args, &exc) : NULL;
    return result && exc == NULL ? unbox(result) : NULL;
}

/* The message reaches the window's WndProc before the call returns. */
intptr_t SendMessage(HANDLE_T hwnd, int32_t msg, intptr_t wParam, intptr_t lParam)
{
    void *args[] = { &hwnd, &msg, &wParam, &lParam };
    intptr_t *result = XplatUI("SendMessage", 4, args);
    return result ? *result : 0;
}

/* The message goes to the window's queue; the message loop hands it to the WndProc. */
BOOL PostMessage(HANDLE_T hwnd, int32_t msg, intptr_t wParam, intptr_t lParam)
{
    void *args[] = { &hwnd, &msg, &wParam, &lParam };
    uint8_t *result = hwnd != 0 ? XplatUI("PostMessage", 4, args) : NULL;
    return result ? *result : FALSE;
}

/* The top-level window around the control that holds the keyboard focus, 0 when none does. */
HANDLE_T GetForegroundWindow(void)
{
    HANDLE_T *result = XplatUI("GetFocus", 0, NULL), hwnd = result ? *result : 0;
    uint8_t withOwner = FALSE;
    void *args[] = { &hwnd, &withOwner };
    while (hwnd != 0 && (result = XplatUI("GetParent", 2, args)) != NULL && *result != 0)
        hwnd = *result;
    return hwnd;
}

#define MOUSEEVENTF_MOVE 0x01
#define MOUSEEVENTF_LEFTDOWN 0x02
#define MOUSEEVENTF_LEFTUP 0x04
#define MOUSEEVENTF_ABSOLUTE 0x8000

/* The pointer moves to an absolute point (0 to 65535 across the screen), then the left button
   goes down or up there, as a person presses it (XTest). */
void mouse_event(int32_t dwFlags, int32_t dx, int32_t dy, int32_t cButtons, intptr_t dwExtraInfo)
{
    static void *display;
    static int (*fakeButton)(void *, unsigned int, BOOL, unsigned long);
    static int (*fakeMotion)(void *, int, int, int, unsigned long);
    static int (*width)(void *, int), (*height)(void *, int);
    static int (*sync)(void *, BOOL);
    if (display == NULL)
    {
        void *x11 = dlopen("libX11.so.6", RTLD_NOW), *xtst = dlopen("libXtst.so.6", RTLD_NOW);
        void *(*openDisplay)(const char *) = x11 ? dlsym(x11, "XOpenDisplay") : NULL;
        sync = x11 ? dlsym(x11, "XSync") : NULL;
        width = x11 ? dlsym(x11, "XDisplayWidth") : NULL;
        height = x11 ? dlsym(x11, "XDisplayHeight") : NULL;
        fakeButton = xtst ? dlsym(xtst, "XTestFakeButtonEvent") : NULL;
        fakeMotion = xtst ? dlsym(xtst, "XTestFakeMotionEvent") : NULL;
        display = openDisplay && sync && width && height && fakeButton && fakeMotion ? openDisplay(NULL) : NULL;
        if (display == NULL)
            return;
    }
    if ((dwFlags & MOUSEEVENTF_MOVE) && (dwFlags & MOUSEEVENTF_ABSOLUTE))
        fakeMotion(display, 0, (int)((int64_t)dx * width(display, 0) / 65536), (int)((int64_t)dy * height(display, 0) / 65536), 0);
    if (dwFlags & MOUSEEVENTF_LEFTDOWN)
        fakeButton(display, 1, TRUE, 0);
    if (dwFlags & MOUSEEVENTF_LEFTUP)
        fakeButton(display, 1, FALSE, 0);
    sync(display, FALSE);
}

HANDLE_T GetKeyboardLayout(uint32_t threadId)
{
    return 0x04110411;
}

/* comctl32: image list drag */

static BOOL dragBegun, dragEntered;

BOOL ImageList_BeginDrag(HANDLE_T himlTrack, int32_t iTrack, int32_t dxHotspot, int32_t dyHotspot)
{
    if (dragBegun)
        return FALSE;
    dragBegun = TRUE;
    return TRUE;
}

BOOL ImageList_DragEnter(HANDLE_T hwndLock, int32_t x, int32_t y)
{
    if (!dragBegun)
        return FALSE;
    dragEntered = TRUE;
    return TRUE;
}

BOOL ImageList_DragMove(int32_t x, int32_t y)
{
    return dragBegun && dragEntered;
}

BOOL ImageList_DragLeave(HANDLE_T hwndLock)
{
    if (!dragBegun)
        return FALSE;
    dragEntered = FALSE;
    return TRUE;
}

void ImageList_EndDrag(void)
{
    dragBegun = dragEntered = FALSE;
}

/* Imm32: input contexts */

#define MAX_CONTEXTS 64
#define MAX_CHARS 512
#define HIMC_BASE 0x1000

#define GCS_COMPSTR 0x0008
#define GCS_COMPATTR 0x0010
#define GCS_CURSORPOS 0x0080
#define GCS_RESULTSTR 0x0800
#define SCS_SETSTR 0x0009
#define NI_COMPOSITIONSTR 0x15
#define CPS_COMPLETE 1
#define CPS_CANCEL 4

/* One context per window; the window's association lives in the same entry. */
typedef struct
{
    HANDLE_T hwnd;
    HANDLE_T associated;
    BOOL open;
    uint32_t conversion;
    uint32_t sentence;
    CANDIDATEFORM candidate[4];
    uint16_t compStr[MAX_CHARS];
    uint8_t compAttr[MAX_CHARS];
    int32_t compLen;
    int32_t cursor;
    uint16_t resultStr[MAX_CHARS];
    int32_t resultLen;
} CONTEXT;

static CONTEXT contexts[MAX_CONTEXTS];
static int32_t contextCount;

static CONTEXT *WindowContext(HANDLE_T hwnd, BOOL create)
{
    int32_t i;
    if (hwnd == 0)
        return NULL;
    for (i = 0; i < contextCount; i++)
        if (contexts[i].hwnd == hwnd)
            return &contexts[i];
    if (!create || contextCount == MAX_CONTEXTS)
        return NULL;
    i = contextCount++;
    memset(&contexts[i], 0, sizeof(CONTEXT));
    contexts[i].hwnd = hwnd;
    contexts[i].associated = HIMC_BASE + i;
    return &contexts[i];
}

static CONTEXT *FromHandle(HANDLE_T hIMC)
{
    intptr_t i = hIMC - HIMC_BASE;
    return (i >= 0 && i < contextCount) ? &contexts[i] : NULL;
}

/* Decodes UTF-8 (how Mono passes a string without CharSet) into UTF-16. */
static int32_t Utf8ToUtf16(const unsigned char *s, uint16_t *out, int32_t max)
{
    int32_t n = 0;
    while (*s && n < max)
    {
        uint32_t lead = *s++, c = lead;
        int extra = lead >= 0xF0 ? 3 : lead >= 0xE0 ? 2 : lead >= 0xC0 ? 1 : 0;
        if (extra)
            c &= 0x3F >> extra;
        for (; extra > 0 && (*s & 0xC0) == 0x80; extra--)
            c = (c << 6) | (*s++ & 0x3F);
        if (extra > 0 || (lead >= 0x80 && lead < 0xC0))
            c = 0xFFFD;
        if (c >= 0x10000)
        {
            if (n + 2 > max)
                break;
            c -= 0x10000;
            out[n++] = (uint16_t)(0xD800 | (c >> 10));
            c = 0xDC00 | (c & 0x3FF);
        }
        out[n++] = (uint16_t)c;
    }
    return n;
}

/* Copies up to dwBufLen bytes; with no buffer returns the size needed. */
static int32_t CopyOut(const void *data, int32_t size, int32_t unit, void *lpBuf, uint32_t dwBufLen)
{
    if (lpBuf == NULL || dwBufLen == 0)
        return size;
    if ((uint32_t)size > dwBufLen)
        size = (int32_t)dwBufLen - (int32_t)dwBufLen % unit;
    memcpy(lpBuf, data, size);
    return size;
}

HANDLE_T ImmGetContext(HANDLE_T hwnd)
{
    CONTEXT *ctx = WindowContext(hwnd, TRUE);
    return ctx ? HIMC_BASE + (ctx - contexts) : 0;
}

BOOL ImmReleaseContext(HANDLE_T hwnd, HANDLE_T hIMC)
{
    return TRUE;
}

HANDLE_T ImmAssociateContext(HANDLE_T hwnd, HANDLE_T hIMC)
{
    CONTEXT *ctx = WindowContext(hwnd, TRUE);
    HANDLE_T previous;
    if (ctx == NULL)
        return 0;
    previous = ctx->associated;
    ctx->associated = hIMC;
    return previous;
}

BOOL ImmGetOpenStatus(HANDLE_T hIMC)
{
    CONTEXT *ctx = FromHandle(hIMC);
    return ctx ? ctx->open : FALSE;
}

BOOL ImmSetOpenStatus(HANDLE_T hIMC, BOOL flag)
{
    CONTEXT *ctx = FromHandle(hIMC);
    if (ctx == NULL)
        return FALSE;
    ctx->open = flag != FALSE;
    return TRUE;
}

BOOL ImmGetConversionStatus(HANDLE_T hIMC, uint32_t *conversion, uint32_t *sentence)
{
    CONTEXT *ctx = FromHandle(hIMC);
    if (ctx == NULL)
        return FALSE;
    if (conversion)
        *conversion = ctx->conversion;
    if (sentence)
        *sentence = ctx->sentence;
    return TRUE;
}

BOOL ImmSetConversionStatus(HANDLE_T hIMC, uint32_t conversion, uint32_t sentence)
{
    CONTEXT *ctx = FromHandle(hIMC);
    if (ctx == NULL)
        return FALSE;
    ctx->conversion = conversion;
    ctx->sentence = sentence;
    return TRUE;
}

int32_t ImmGetCompositionStringW(HANDLE_T hIMC, uint32_t dwIndex, void *lpBuf, uint32_t dwBufLen)
{
    CONTEXT *ctx = FromHandle(hIMC);
    if (ctx == NULL)
        return 0;
    switch (dwIndex)
    {
        case GCS_COMPSTR:
            return CopyOut(ctx->compStr, ctx->compLen * 2, 2, lpBuf, dwBufLen);
        case GCS_COMPATTR:
            return CopyOut(ctx->compAttr, ctx->compLen, 1, lpBuf, dwBufLen);
        case GCS_CURSORPOS:
            return ctx->cursor;
        case GCS_RESULTSTR:
            return CopyOut(ctx->resultStr, ctx->resultLen * 2, 2, lpBuf, dwBufLen);
        default:
            return 0;
    }
}

/* lpComp arrives as UTF-8; dwCompLen is only a hint, the string is read to its end. */
BOOL ImmSetCompositionStringW(HANDLE_T hIMC, uint32_t dwIndex, const char *lpComp, uint32_t dwCompLen, const void *lpRead, uint32_t dwReadLen)
{
    CONTEXT *ctx = FromHandle(hIMC);
    if (ctx == NULL || dwIndex != SCS_SETSTR)
        return FALSE;
    ctx->compLen = lpComp ? Utf8ToUtf16((const unsigned char *)lpComp, ctx->compStr, MAX_CHARS) : 0;
    memset(ctx->compAttr, 0, sizeof(ctx->compAttr));
    ctx->cursor = ctx->compLen;
    return TRUE;
}

BOOL ImmNotifyIME(HANDLE_T hIMC, uint32_t action, uint32_t index, uint32_t value)
{
    CONTEXT *ctx = FromHandle(hIMC);
    if (ctx == NULL || action != NI_COMPOSITIONSTR)
        return FALSE;
    if (index == CPS_COMPLETE)
    {
        memcpy(ctx->resultStr, ctx->compStr, ctx->compLen * 2);
        ctx->resultLen = ctx->compLen;
    }
    else if (index != CPS_CANCEL)
        return FALSE;
    ctx->compLen = 0;
    ctx->cursor = 0;
    return TRUE;
}

BOOL ImmSetCandidateWindow(HANDLE_T hIMC, const CANDIDATEFORM *form)
{
    CONTEXT *ctx = FromHandle(hIMC);
    if (ctx == NULL || form == NULL || form->dwIndex > 3)
        return FALSE;
    ctx->candidate[form->dwIndex] = *form;
    return TRUE;
}

BOOL ImmGetCandidateWindow(HANDLE_T hIMC, uint32_t dwIndex, CANDIDATEFORM *form)
{
    CONTEXT *ctx = FromHandle(hIMC);
    if (ctx == NULL || form == NULL || dwIndex > 3)
        return FALSE;
    *form = ctx->candidate[dwIndex];
    form->dwIndex = dwIndex;
    return TRUE;
}
